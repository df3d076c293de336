/*
 * Reopens the history tab shown last time and makes the hardware back button return to the
 * previous page.
 */
using System;
using Xamarin.Forms;

namespace IpRadio.Views
{
    public partial class HistoryPage : ContentPage
    {
        // 前回表示したタブ (CDispatcherCtrl.PageHistorytype) を表示する
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The handler order must match the PageHistorytype values, because the value is cast
            // to an index; a value past the end throws.
            EventHandler[] tabs = { OnsendButtonClicked, OnrecvButtonClicked, OnsendMsgButtonClicked, OnrecvMsgButtonClicked,
                                    OnsendTelButtonClicked, OnrecvTelButtonClicked, OnrecordButtonClicked };
            tabs[(int)App.DispatcherCtrl.PageHistorytype](this, EventArgs.Empty);
        }

        protected override bool OnBackButtonPressed()
        {
            App.ReturnTransitionPage();
            // Returning true consumes the back press so the app handles navigation itself.
            return true;
        }
    }
}
