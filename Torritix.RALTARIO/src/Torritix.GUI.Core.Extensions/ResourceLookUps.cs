using System;
using System.Globalization;
using System.IO;
using System.Windows;

namespace Torritix.GUI.Core.Extensions
{
    /// <summary>
    /// The program's texts and images, by resource key.
    /// </summary>
    public static class ResourceLookUps
    {
        /// <summary>
        /// The texts of app.xaml are English. With useBuiltInLanguage false, the texts of the
        /// user's UI language, from Resources/Languages/&lt;language&gt;.xaml when the program has
        /// that file, are merged over them.
        /// </summary>
        public static void SetupLocalization(ResourceDictionary resources, Application application, bool useBuiltInLanguage)
        {
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            if (useBuiltInLanguage || language == "en")
            {
                return;
            }

            Uri uri = new Uri(string.Format("/{0};component/Resources/Languages/{1}.xaml", application.GetType().Assembly.GetName().Name, language), UriKind.Relative);
            try
            {
                resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(uri));
            }
            catch (IOException)
            {
                // No texts in that language: the English ones stay.
            }
        }

        public static T LoadResource<T>(string resourceKey, Application application)
        {
            return (T)application.TryFindResource(resourceKey);
        }
    }
}
