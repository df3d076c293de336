/*
 * Holds one history row as seven settable properties. The constructor copies each argument exactly
 * as given, with no checks, defaults or conversion.
 */
using System;
using Xamarin.Forms;

namespace IpRadio.Dispatcher
{
    public class HistoryItem
    {
        public DateTime Time { get; set; }
        /// <summary>
        /// Time and TimeStr are stored separately, and nothing here formats Time into this string.
        /// The caller must pass values that match.
        /// </summary>
        public string TimeStr { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public string Iconimage { get; set; }
        public CHistoryEntry HistoryEntry { get; set; }
        public HistoryTypes HistoryType { get; set; }
        public HistoryItem(DateTime Time, string TimeStr, string Name, string Message, string Iconimage, CHistoryEntry HistoryEntry, HistoryTypes HistoryType)
        {
            this.Time = Time;
            this.TimeStr = TimeStr;
            this.Name = Name;
            this.Message = Message;
            this.Iconimage = Iconimage;
            this.HistoryEntry = HistoryEntry;
            this.HistoryType = HistoryType;
        }
    }
}
