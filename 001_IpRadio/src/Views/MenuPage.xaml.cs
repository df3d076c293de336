/*
 * A menu screen that swaps the app's root page. It can go to config and logout pages it builds
 * once, to the about and login pages App holds, or back to App's stored return page. Logout asks
 * for confirmation first.
 */
using System;
using Xamarin.Forms;

using CyviLix;
using IpRadio.Dispatcher;

namespace IpRadio.Views
{
    public partial class MenuPage : ContentPage
    {
        private readonly ConfigPage configPage;
        private readonly LogoutPage logoutPage;

        public MenuPage()
        {
            InitializeComponent();

            configPage = new ConfigPage();
            logoutPage = new LogoutPage();
        }

        protected override void OnAppearing()
        {
            DBG.MSG("MenuPage.OnAppearing\n");
            base.OnAppearing();

            // ログアウトはプロビジョニングの disp_logout が on の時だけ表示
            LogoutItem.IsVisible = KEnum.ParseEx(App.cDispatcher.GetProvConfig().GetStr(CProvConfig.Name.disp_logout),
                                                 CProvConfig.OffOn.off) == CProvConfig.OffOn.on;
        }

        protected override bool OnBackButtonPressed()
        {
            App.ReturnTransitionPage();
            // Returning true stops the platform's default back action, so the hardware back key
            // acts like the return button.
            return true;
        }

        private void OnReturnButtonClick(object sender, EventArgs e)
        {
            App.ReturnTransitionPage();
        }

        private void OnConfigClick(object sender, EventArgs e)
        {
            // This is shown with SetMainPage rather than a Transition, so App's stored return page
            // is left as it was.
            App.SetMainPage(configPage);
        }

        private void OnAboutClick(object sender, EventArgs e)
        {
            App.SetMainPage(((App)Application.Current).aboutPage);
        }

        private void OnLoginClick(object sender, EventArgs e)
        {
            ((App)Application.Current).GotoLoginPage();
        }

        private async void OnLogoutClick(object sender, EventArgs e)
        {
            // Accept yields true; cancelling leaves the menu on screen.
            if (await DisplayAlert(Properties.Resources.IDS_MENU_LABEL_SELECT_LOGOUT,
                                   Properties.Resources.IDS_MENU_LABEL_SELECT_LOGOUT_DIALOG,
                                   Properties.Resources.IDS_MENU_LABEL_SELECT_LOGOUT_OK,
                                   Properties.Resources.IDS_MENU_LABEL_SELECT_LOGOUT_CANCEL))
            {
                App.SetMainPage(logoutPage);
            }
        }
    }
}
