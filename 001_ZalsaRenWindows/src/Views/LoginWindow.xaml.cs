/*
 * Backs the sign-in dialog that ShowLoginThenMain opens modally and reads afterwards. The window
 * loads the school list when shown and mirrors the view model's error and success messages into
 * the visibility of their borders. It also copies typed passwords into the view model and closes
 * with a true result when the view model reports success.
 */
using ZalsaRen.Windows.Services;
using System.Windows;

namespace ZalsaRen.Windows.Views
{
    public partial class LoginWindow : Window
    {
        private readonly ZalsaRen.Windows.ViewModels.LoginWindowViewModel _vm;

        public LoginWindow(ZalsaRen.Windows.ViewModels.LoginWindowViewModel viewModel)
        {
            InitializeComponent();

            _vm = viewModel;
            DataContext = _vm;
            _vm.LoginSucceeded += OnLoginSucceeded;
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            Loaded += OnLoaded;
            // Both borders start hidden and are shown only while their message is non-empty.
            ErrorBorder.Visibility = Visibility.Collapsed;
            SuccessBorder.Visibility = Visibility.Collapsed;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e) => await _vm.LoadSchoolsAsync();

        private void OnLoginSucceeded()
        {
            // A true DialogResult is what ShowLoginThenMain checks before it reads the view
            // model's Result.
            DialogResult = true;
            Close();
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_vm.ErrorMessage))
            {
                ErrorBorder.Visibility = string.IsNullOrEmpty(_vm.ErrorMessage)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            else if (e.PropertyName == nameof(_vm.SuccessMessage))
            {
                SuccessBorder.Visibility = string.IsNullOrEmpty(_vm.SuccessMessage)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        /// <summary>
        /// PasswordBox.Password is not a bindable dependency property in WPF, so each change is
        /// copied to the view model by hand.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _vm.Password = PasswordBox.Password;
        }

        private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _vm.ConfirmPassword = ConfirmPasswordBox.Password;
        }
    }
}
