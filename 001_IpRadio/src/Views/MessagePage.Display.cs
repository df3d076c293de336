/*
 * Builds the text and colours shown on the message page while calls and messages arrive.
 * UpdateDisplayRecvInfo turns a received call's type, IDs and phone number into two strings,
 * looking up names in the dispatcher's provisioned ID lists. The longer string goes to
 * displayRecv, and the shorter one is added to the message text when a message arrives. The other
 * members refresh the speaker-phone, ID-list and history button colours, the title and label
 * widths, and the message picker, all from dispatcher state and stored settings.
 */
using IpRadio.Dispatcher;
using Newtonsoft.Json;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using static IpRadio.Dispatcher.CDisplay;

namespace IpRadio.Views
{
    public partial class MessagePage : ContentPage
    {
        /// <summary>
        /// Builds two strings in parallel: displayText, with the receiving prefix, and textCall,
        /// without it. A call type that matches no branch leaves both as a single space, and a Tel
        /// call leaves textCall as a space.
        /// </summary>
        private void UpdateDisplayRecvInfo(CCallInfo callInfo, CDisplay.States State)
        {
            string displayText = " ";
            string textCall = " ";
            string strRecv;

            strRecv = IpRadio.Properties.Resources.IDS_STRING_RECEIVING;

            if(callInfo.CallType == CCallInfo.CallTypes.Tel)
            {
                displayText = DispatcherCtrl.CreateRecvTelInfo(IpRadio.Properties.Resources.IDS_STRING_TEL_TALKING, callInfo.TelNumber);
            }
            else if((callInfo.CallType == CCallInfo.CallTypes.All) || (callInfo.CallType == CCallInfo.CallTypes.Group))
            {
                string title;
                string name;

                // Default label for All and Group calls: the destination ID padded to five digits,
                // so DstID 42 gives "00042". The branches below replace it when a better label
                // exists.
                displayText = String.Format("{0} {1:D5}", strRecv, callInfo.DstID);
                textCall = String.Format("{0:D5}", callInfo.DstID);

                if(callInfo.CallType == CCallInfo.CallTypes.All)
                {
                    // For an All call the label comes from the call_type setting text instead of
                    // the ID, joined to the prefix with no separator.
                    displayText = strRecv + CSettings.Cmd2String(CSettings.Name.call_type, callInfo.CallType);
                    textCall = CSettings.Cmd2String(CSettings.Name.call_type, callInfo.CallType);
                }

                if(callInfo.CallType == CCallInfo.CallTypes.Group)
                {
                    CProvIdListItemList provIdListGroup;
                    bool titleFound = false;

                    // Group names are looked up first in the list returned with the flag false.
                    // The DstID is used as a decimal-string key.
                    cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, false, out provIdListGroup);
                    if(provIdListGroup != null)
                    {
                        if(provIdListGroup.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out title))
                        {
                            // titleFound is set whenever the entry exists, even with an empty
                            // name. In that case the second list is not consulted and the padded
                            // ID stays.
                            titleFound = true;
                            if(title != "")
                            {
                                displayText = strRecv + title;
                                textCall = title;
                            }
                        }
                    }

                    if(!titleFound)
                    {
                        // Only when the first list has no entry for the ID is the list returned
                        // with the flag true searched.
                        cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, true, out provIdListGroup);
                        if(provIdListGroup != null)
                        {
                            if(provIdListGroup.Get(callInfo.DstID.ToString(), CProvIdListItem.Item.Name, out title))
                            {
                                if((title != "") && (title != ""))
                                {
                                    displayText = strRecv + title;
                                    textCall = title;
                                }
                            }
                        }
                    }
                }

                // A positive SrcID always adds a bracketed source. It shows the provisioned
                // individual name if one is non-empty, otherwise the five-digit ID; for example,
                // "00042" becomes "00042 [00007]".
                if(callInfo.SrcID > 0)
                {
                    CProvIdListItemList provIdListIndividual;

                    cDispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Individual, false, out provIdListIndividual);
                    if(provIdListIndividual != null)
                    {
                        if(provIdListIndividual.Get(callInfo.SrcID.ToString(), CProvIdListItem.Item.Name, out name))
                        {
                            if(name != "")
                            {
                                displayText = String.Format("{0} [{1}]", displayText, name);
                                textCall = String.Format("{0} [{1}]", textCall, name);
                            }
                            else
                            {
                                displayText = String.Format("{0} [{1:D5}]", displayText, callInfo.SrcID);
                                textCall = String.Format("{0} [{1:D5}]", textCall, callInfo.SrcID);
                            }
                        }
                        else
                        {
                            displayText = String.Format("{0} [{1:D5}]", displayText, callInfo.SrcID);
                            textCall = String.Format("{0} [{1:D5}]", textCall, callInfo.SrcID);
                        }
                    }
                    else
                    {
                        displayText = String.Format("{0} [{1:D5}]", displayText, callInfo.SrcID);
                        textCall = String.Format("{0} [{1:D5}]", textCall, callInfo.SrcID);
                    }
                }

                // A non-empty phone number adds a further bracketed part after any source. It
                // shows the name from the Tel list, or the raw number when the list, entry or name
                // is missing.
                if((callInfo.TelNumber != null) && (callInfo.TelNumber != String.Empty))
                {
                    CProvIdListItemList provIdListTel;

                    cDispatcher.GetProvIdList().GetIdList(CCallInfo.CallTypes.Tel, false, out provIdListTel);
                    if(provIdListTel != null)
                    {
                        if(provIdListTel.Get(callInfo.TelNumber, CProvIdListItem.Item.Name, out name))
                        {
                            if(name != "")
                            {
                                displayText = String.Format("{0} [{1}]", displayText, name);
                                textCall = String.Format("{0} [{1}]", textCall, name);
                            }
                            else
                            {
                                displayText = String.Format("{0} [{1}]", displayText, callInfo.TelNumber);
                                textCall = String.Format("{0} [{1}]", textCall, callInfo.TelNumber);
                            }
                        }
                        else
                        {
                            displayText = String.Format("{0} [{1}]", displayText, callInfo.TelNumber);
                            textCall = String.Format("{0} [{1}]", textCall, callInfo.TelNumber);
                        }
                    }
                    else
                    {
                        displayText = String.Format("{0} [{1}]", displayText, callInfo.TelNumber);
                        textCall = String.Format("{0} [{1}]", textCall, callInfo.TelNumber);
                    }
                }
            }
            else if(callInfo.CallType == CCallInfo.CallTypes.Individual)
            {
                string name;

                // Individual calls are labelled by the caller's SrcID, not DstID. Only the list
                // returned with the flag true is searched, and a non-empty name replaces the
                // padded ID.
                displayText = String.Format("{0} {1:D5}", strRecv, callInfo.SrcID);
                textCall = String.Format("{0:D5}", callInfo.SrcID);

                CProvIdListItemList provIdListIndividual;

                cDispatcher.GetProvIdList().GetIdList(callInfo.CallType, true, out provIdListIndividual);
                if(provIdListIndividual != null)
                {
                    if(provIdListIndividual.Get(callInfo.SrcID.ToString(), CProvIdListItem.Item.Name, out name))
                    {
                        if(name != "")
                        {
                            displayText = strRecv + name;
                            textCall = name;
                        }
                    }
                }
            }

            // For a received message, textCall is added in parentheses to whatever message text is
            // already shown. This relies on the message text being set before this call. In every
            // other state only the receive line changes.
            if(State == CDisplay.States.MsgRecv)
            {
                displayMessage.Text = displayMessage.Text + "(" + textCall + ")";
                displayRecv.Text = displayText;
            }
            else
            {
                displayRecv.Text = displayText;
            }
        }

        /// <summary>
        /// Replaces the whole message text, so any caller suffix added by UpdateDisplayRecvInfo is
        /// lost until that method runs again.
        /// </summary>
        private void UpdateDisplayMessage( string strMsg)
        {
            displayMessage.Text = strMsg;
        }

        private void OnSpeakerPhoneButtonTapped(object sender, EventArgs e)
        {
            // The colour is set for the state the button is about to enter, because the flag is
            // toggled only afterwards.
            SetSpeakerPhoneColor(!speakerPhoneButtonPressed);
            DispatcherCtrl.RefreshRecvMsg();

            if(!speakerPhoneButtonPressed)
            {
                speakerPhoneButtonPressed = true;
            }
            else
            {
                speakerPhoneButtonPressed = false;
            }

            // The new state is stored as the hands_free_sw setting and then announced to the start
            // page as a HANDS_FREE config change, so that page can react to the switch.
            settings.Set(CSettings.Name.hands_free_sw, speakerPhoneButtonPressed, false);

            App app = (Xamarin.Forms.Application.Current as App);
            app.startPage.OnConfigChanged(MainPage.CFG_CHANGE.HANDS_FREE, null);
        }


        /// <summary>
        /// Makes the button colour match the current flag without changing it, for example after
        /// the page is shown again.
        /// </summary>
        private void SetSpeakerPhoneButton()
        {
            SetSpeakerPhoneColor(speakerPhoneButtonPressed);
        }


        private void SetSpeakerPhoneColor(bool enable)
        {
            if(enable)
            {
                SpeakerPhoneButton.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnSpeakerOn"];
            }
            else
            {
                SpeakerPhoneButton.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["CmnSpeakerOff"];
            }
        }


        /// <summary>
        /// The ID-list button uses the "on" colours only while the dispatcher's idListSel is set.
        /// The history button is greyed with the "off" colour whenever applying provisioning has
        /// failed.
        /// </summary>
        private void SetIdlistHistoryButton()
        {
            if(cDispatcher.idListSel)
            {
                IdlistButton.BorderColor    = (Color)Xamarin.Forms.Application.Current.Resources["MainBtnOn"];
                IdlistButtonImage.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["MainBtnOn"];
                IdlistText.TextColor        = (Color)Xamarin.Forms.Application.Current.Resources["MainBtnText"];
            }
            else
            {
                IdlistButton.BorderColor    = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOff"];
                IdlistButtonImage.TintColor = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOff"];
                IdlistText.TextColor        = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOff"];
            }

            if(cDispatcher.IsProvisioningApplyFailed)
            {
                HistoryButton.BorderColor       = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOff"];
                HistoryButtonImage.TintColor    = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOff"];
                HistoryText.TextColor           = (Color)Xamarin.Forms.Application.Current.Resources["MainCdBtnOff"];
            }
            else
            {
                HistoryButton.BorderColor       = (Color)Xamarin.Forms.Application.Current.Resources["MainBtnOn"];
                HistoryButtonImage.TintColor    = (Color)Xamarin.Forms.Application.Current.Resources["MainBtnOn"];
                HistoryText.TextColor           = (Color)Xamarin.Forms.Application.Current.Resources["MainBtnText"];
            }
        }


        private void SetTitleSize()
        {
            // The title gets the page width minus two return-button widths, for example 400 - 2 ×
            // 60 = 280.
            double titleWidth = (float)(Width - (ReturnButton.Width * 2));
            MessageTitle.WidthRequest = titleWidth;
        }

        /// <summary>
        /// Event handler that recomputes the title width, so it follows later size changes.
        /// </summary>
        private void TitleSize(object sender, EventArgs e)
        {
            SetTitleSize();
        }

        private void RecvTel()
        {
            // When the call currently held by the display is a telephone call, the app leaves this
            // page and returns to the start page.
            if(cDispatcher.GetDisplay().RecvCallInfo.CallType == CCallInfo.CallTypes.Tel)
            {
                App.SetMainPage((Application.Current as App).startPage);
            }
        }

        /// <summary>
        /// Focusing the picker refreshes the received message through DispatcherCtrl, the same
        /// refresh the speaker-phone tap triggers.
        /// </summary>
        private void MessagePikerFocused(object sender, EventArgs e)
        {
            DispatcherCtrl.RefreshRecvMsg();
        }

        private void SetTxInihibit()
        {
            // While transmission is inhibited the picker is disabled and its prompt cleared.
            // Otherwise the select-message prompt is shown and picking is allowed.
            if(!DispatcherCtrl.IsTxInihibit())
            {
                MessagePicker.Title = IpRadio.Properties.Resources.IDS_MESSAGE_LABEL_SELECT_MESSAGE;
                MessagePicker.IsEnabled = true;
            }
            else
            {
                MessagePicker.Title = "";
                MessagePicker.IsEnabled = false;
            }
        }

        private void SetMuteLabel()
        {
            // When master_release is set, the mute label is shown and the receive line gives up
            // the label's width plus 40 units. For example, a width of 400 with an 80-wide label
            // leaves 280; without the label it gets 400 - 40 = 360.
            if((bool)settings.Get(CSettings.Name.master_release, false))
            {
                displayMute.IsVisible = true;
                displayRecv.WidthRequest = Width - displayMute.Width - 40;
            }
            else
            {
                displayMute.IsVisible = false;
                displayRecv.WidthRequest = Width - 40;
            }
        }
    }
}
