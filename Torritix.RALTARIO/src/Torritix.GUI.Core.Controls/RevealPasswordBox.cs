using System;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using Torritix.Clarity.Controls;

namespace Torritix.GUI.Core.Controls
{
    /// <summary>
    /// A password box whose Password (a SecureString) can be bound, with a "show password" check
    /// box that reveals the text while CanShowPassword allows it.
    /// </summary>
    public class RevealPasswordBox : StackPanel
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(SecureString), typeof(RevealPasswordBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        public static readonly DependencyProperty CanShowPasswordProperty = DependencyProperty.Register("CanShowPassword", typeof(bool), typeof(RevealPasswordBox),
            new PropertyMetadata(false, OnCanShowPasswordChanged));

        private readonly PasswordBox _passwordBox = new PasswordBox();
        private readonly TextBox _shownPassword = new TextBox { IsReadOnly = true, Visibility = Visibility.Collapsed };
        private readonly CheckBox _showPassword = new CheckBox { IsEnabled = false, Margin = new Thickness(0, 4, 0, 0) };
        private bool _isUpdating;

        public RevealPasswordBox()
        {
            _showPassword.SetResourceReference(ContentControl.ContentProperty, "localShowPassword");
            Children.Add(_passwordBox);
            Children.Add(_shownPassword);
            Children.Add(_showPassword);
            _passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
            _showPassword.Checked += (sender, e) => Reveal(true);
            _showPassword.Unchecked += (sender, e) => Reveal(false);
        }

        /// <summary>
        /// Raised when the user changes the password.
        /// </summary>
        public event EventHandler PasswordTyped;

        public SecureString Password
        {
            get { return (SecureString)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        public bool CanShowPassword
        {
            get { return (bool)GetValue(CanShowPasswordProperty); }
            set { SetValue(CanShowPasswordProperty, value); }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdating)
            {
                return;
            }

            _isUpdating = true;
            Password = _passwordBox.SecurePassword;
            _isUpdating = false;
            if (_showPassword.IsChecked == true)
            {
                _shownPassword.Text = _passwordBox.Password;
            }

            EventHandler handler = PasswordTyped;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void Reveal(bool show)
        {
            _shownPassword.Text = show ? _passwordBox.Password : string.Empty;
            _shownPassword.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _passwordBox.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        }

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RevealPasswordBox box = (RevealPasswordBox)d;
            if (!box._isUpdating)
            {
                box._isUpdating = true;
                box._passwordBox.Password = PasswordManager.ConvertSecureStringToString((SecureString)e.NewValue);
                box._isUpdating = false;
            }
        }

        private static void OnCanShowPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RevealPasswordBox box = (RevealPasswordBox)d;
            box._showPassword.IsEnabled = (bool)e.NewValue;
            if (!(bool)e.NewValue)
            {
                box._showPassword.IsChecked = false;
            }
        }
    }
}
