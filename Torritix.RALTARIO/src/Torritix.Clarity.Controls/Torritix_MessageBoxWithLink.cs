/*
 * Builds a wrapping text in which a hyperlink follows the given message, and shows it in the
 * program's message box with the given buttons and image.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Torritix.Clarity.Controls
{
    /// <summary>
    /// The program's message box with a text that ends in a link, which opens in the browser.
    /// </summary>
    public static class Torritix_MessageBoxWithLink
    {
        public static MessageBoxResult ShowMessageWithLink(string title, string textBeforeLink, string linkText, string url, MessageBoxButton button, MessageBoxImage image)
        {
            // The url must be an absolute address, because new Uri throws UriFormatException
            // otherwise, before any box is shown.
            Hyperlink link = new Hyperlink(new Run(linkText)) { NavigateUri = new Uri(url) };
            // UseShellExecute lets the system's default handler for the address open it.
            link.RequestNavigate += (sender, e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // The added space keeps the message from running into the link text.
            text.Inlines.Add(new Run(textBeforeLink + " "));
            text.Inlines.Add(link);
            return Torritix_MessageBox.ShowWindow(title, text, button, image, MessageBoxResult.None, false);
        }
    }
}
