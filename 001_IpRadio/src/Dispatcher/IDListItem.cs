/*
 * Holds one ID list entry: a name, numbers, call type, destination ID, telephone string, talkgroup
 * flag and icon. The constructor sets each member as given.
 */
namespace IpRadio.Dispatcher
{
    public class IDListItem
    {
        public string Name { get; set; }
        public int IDnumber { get; set; }
        public string Number { get; set; }
        public CCallInfo.CallTypes callType { get; set; }
        /// <summary>
        /// As a ushort, DstID only holds 0 to 65535, a narrower range than the int IDnumber.
        /// </summary>
        public ushort DstID { get; set; }
        public string tel { get; set; }
        public bool isTalkgroup;
        public string Iconimage { get; set; }

        public IDListItem(string name, int idnumber, string number, CCallInfo.CallTypes callType, ushort DstID, string tel, bool isTalkgroup, string Iconimage)
        {
            Name = name; IDnumber = idnumber; Number = number; this.callType = callType; this.DstID = DstID; this.tel = tel; this.isTalkgroup = isTalkgroup; this.Iconimage = Iconimage;
        }
    }
}
