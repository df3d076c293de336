/*
 * Fills the four ID lists and the talk group label each time the page appears, then shows the All
 * tab. Tapping an entry either switches the talk group or sets the call destination, then leaves
 * the page. Tab buttons go through ShowList, so exactly one list and its underline are visible at
 * a time.
 */
using System;
using Xamarin.Forms;
using IpRadio.Dispatcher;

namespace IpRadio.Views
{
    public partial class IdlistPage : ContentPage
    {
        protected override void OnAppearing()
        {
            base.OnAppearing();

            AllList.ItemsSource = App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.All);
            IndiList.ItemsSource = App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.Individual);
            GroupList.ItemsSource = App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.Group);
            TelList.ItemsSource = App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.Tel);

            // The current talk group's name is looked up; an empty name shows the localized "none"
            // label instead.
            var name = App.cDispatcher.GetTalkgroupName(App.cDispatcher.GetTalkgroup());
            TalkGroupName.Text = string.IsNullOrEmpty(name) ? IpRadio.Properties.Resources.IDS_IDLIST_LABEL_NONE : name;

            OnallButtonClicked(this, EventArgs.Empty);
        }

        protected override bool OnBackButtonPressed()
        {
            App.ReturnTransitionPage();
            return true;
        }

        private void OnMenuButtonClick(object sender, EventArgs e)
        {
            App.ReturnTransitionPage();
        }

        private void OnallButtonClicked(object sender, EventArgs e) { ShowList(AllList); }
        private void OnindiButtonClicked(object sender, EventArgs e) { ShowList(IndiList); }
        private void OngroupButtonClicked(object sender, EventArgs e) { ShowList(GroupList); }
        private void OntelButtonClicked(object sender, EventArgs e) { ShowList(TelList); }

        // 選択したタブのリストと下線だけを表示する
        private void ShowList(ListView list)
        {
            // Each list and its underline share one visibility flag, so they always show and hide
            // together.
            AllList.IsVisible = allunderBar.IsVisible = (list == AllList);
            IndiList.IsVisible = indiunderBar.IsVisible = (list == IndiList);
            GroupList.IsVisible = groupunderBar.IsVisible = (list == GroupList);
            TelList.IsVisible = telunderBar.IsVisible = (list == TelList);
        }

        // トークグループ (OFF 含む) はトークグループを切り替え、それ以外は送信先にする
        private void OnIdListTapped(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as IDListItem;
            // Clearing the selection on the next line raises this event again with a null item,
            // and that call returns here.
            if (item == null) return;
            ((ListView)sender).SelectedItem = null;

            // A talk group is applied by saving the talkgroup setting first, then asking the
            // controller to apply it.
            if (item.isTalkgroup || (item.callType == CCallInfo.CallTypes.Group && item.DstID == 0))
            {
                App.Settings.Set(CSettings.Name.talkgroup, item.DstID.ToString());
                App.DispatcherCtrl.DispatcherTalkgroupChange();
            }
            else
            {
                // If the stored source ID does not parse, srcId stays 0.
                ushort.TryParse((string)App.Settings.Get(CSettings.Name.src_id), out ushort srcId);
                // The same destination is written to the default call info, the manual call info
                // and the controller's manual send info.
                App.cDispatcher.SetDestDefaultCallInfo(item.callType, srcId, item.DstID, item.tel);
                App.cDispatcher.SetDestManualCallInfo(item.callType, srcId, item.DstID, item.tel);
                App.DispatcherCtrl.SetManualDestSendCallInfo(item.callType, srcId, item.DstID, item.tel);
            }
            App.ReturnTransitionPage();
        }
    }
}
