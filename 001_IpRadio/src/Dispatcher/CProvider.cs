/*
 * Holds radio provisioning data loaded through the inherited LoadBinary: a key=value settings text
 * (CProvConfig) and a CSV ID list (CProvIdList). Load passes the decoded string to Parse, which
 * rebuilds the in-memory tables from scratch. Parse then compares the result against the previous
 * snapshot, so callers can read what changed through GetChangedValues or GetChangedIds and reset
 * it with the matching Clear method. Each setting is a CProvConfigItem whose Set only accepts a
 * value its CProvConfigRange allows. ID rows become CProvIdListItem objects, indexed by entry
 * number and grouped into per-call-type CProvIdListItemList tables for lookup.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using CyviLix;


namespace IpRadio.Dispatcher
{
    /// <summary>
    /// Typed settings store keyed by the Name enum; every value is kept as a string and checked
    /// against a range when a file is parsed.
    /// </summary>
    public class CProvConfig : CProvBase
    {
        // -------------- static

        // -------------- definition

        public enum Name
        {
            /// <summary>
            /// Each member's ToString() is the key looked up in the parsed text, so renaming a
            /// member changes the file key it reads.
            /// </summary>
            model_type,
            name,
            uid,
            password,
            serv_port,
            serv_port_sub,
            serv_ipaddr_01,
            reg_time,
            reg_retry_time,
            reg_retry_cnt,
            expire_time,
            data_retry_cnt,
            lcd_dest_mode,
            date_type,
            talk_back_time,
            talk_back_time_phone,
            talk_back_calling,
            tot,
            penalty,
            tot_tone,
            tot_tel,
            call_priority_group,
            call_priority_indi,
            call_priority_all,
            call_priority_tel,
            tx_inhibit,
            standby_call,
            sel,
            id_list_top,
            all_call_disp,
            def_id_type,
            def_id,
            def_id_list_talkgrp,
            pri_call,
            disp_rec,
            gps_notice,
            gps_interval,
            tac,
            rtp_release_time,
            jitter_size,
            disp_logout,
        };
        /// <summary>
        /// Member names match the strings accepted for lcd_dest_mode in Initialize; the stored
        /// value stays a string and is not converted to this enum here.
        /// </summary>
        public enum LcdDestMode
        {
            none = 0,
            tx,
            txrx,
            all,
        }
        /// <summary>
        /// Numbering starts at 1, unlike the other enums; the def_id_type setting stores these as
        /// the strings "indi", "group" or "all".
        /// </summary>
        public enum DefIdType
        {
            group = 1,
            indi,
            all,
        }
        public enum OffOn
        {
            off = 0,
            on
        }
        public enum Tone
        {
            none = 0,
            tone1,
            tone2,
            tone3,
            tone4,
            tone5,
            tone6,
            tone7,
            tone8,
        }


        // -------------- property


        // -------------- member var



        Dictionary<Name, CProvConfigItem> values;
        /// <summary>
        /// Settings read through GetStr or GetInt32 since the last TrackingStart; only successful
        /// reads are recorded.
        /// </summary>
        Dictionary<Name, CProvConfigItem> usedValues;
        /// <summary>
        /// Items whose parsed value differs from the value held before that Parse, or that had no
        /// earlier entry; filled only by Parse.
        /// </summary>
        Dictionary<Name, CProvConfigItem> changedValues;


        // -------------- method



        public CProvConfig() {
            // Fills the table with defaults, so every getter has a value before any file is
            // loaded.
            Initialize();
        }


        /// <summary>
        /// Replaces all three dictionaries with new ones and registers defaults with ranges. Parse
        /// calls this too, so any earlier Set values and change and usage records are dropped each
        /// time.
        /// </summary>
        public void Initialize()
        {
            values = new Dictionary<Name, CProvConfigItem>();
            changedValues = new Dictionary<Name, CProvConfigItem>();
            usedValues = new Dictionary<Name, CProvConfigItem>();

            AddValue(Name.model_type, "");
            AddValue(Name.name, "", new CProvConfigRangeString(0, 31));
            // The range is inclusive on both ends: "1" and "60000" pass, while "0" and "60001"
            // fail.
            AddValue(Name.uid, "1", new CProvConfigRangeInt(1, 60000));
            AddValue(Name.password, "iptrx", new CProvConfigRangeString(0, 12));
            AddValue(Name.serv_port, "30000", new CProvConfigRangeInt(1, 65535));
            AddValue(Name.serv_port_sub, "30000", new CProvConfigRangeInt(1, 65535));
            AddValue(Name.serv_ipaddr_01, "", new CProvConfigRangeString(0, 63));
            AddValue(Name.reg_time, "60", new CProvConfigRangeInt(30, 300));
            AddValue(Name.reg_retry_time, "10", new CProvConfigRangeInt(1, 30));
            AddValue(Name.reg_retry_cnt, "2", new CProvConfigRangeInt(1, 10));
            AddValue(Name.expire_time, "180", new CProvConfigRangeInt(30, 900));
            AddValue(Name.data_retry_cnt, "2", new CProvConfigRangeInt(1, 10));
            // A list range matches whole strings exactly and is case-sensitive, so "ALL" is
            // rejected.
            AddValue(Name.lcd_dest_mode, "all", new CProvConfigRangeList("none", "tx", "txrx", "all"));
            AddValue(Name.date_type, "0", new CProvConfigRangeList("0", "1", "16", "17", "32", "33"));
            AddValue(Name.talk_back_time, "5", new CProvConfigRangeInt(0, 30));
            AddValue(Name.talk_back_time_phone, "15", new CProvConfigRangeInt(0, 600));
            AddValue(Name.talk_back_calling, "on", new CProvConfigRangeList("off", "on"));
            AddValue(Name.tot, "300", new CProvConfigRangeInt(0, 600));
            AddValue(Name.penalty, "1", new CProvConfigRangeInt(1, 600));
            AddValue(Name.tot_tone, "tone1", new CProvConfigRangeList("none", "tone1"));
            AddValue(Name.tot_tel, "on", new CProvConfigRangeList("off", "on"));
            AddValue(Name.call_priority_group, "252", new CProvConfigRangeList("252", "253", "254"));
            AddValue(Name.call_priority_indi, "253", new CProvConfigRangeList("252", "253", "254"));
            AddValue(Name.call_priority_all, "254", new CProvConfigRangeList("252", "253", "254"));
            // Only one value is allowed here, so a file can set this key only to "255".
            AddValue(Name.call_priority_tel, "255", new CProvConfigRangeList("255"));
            AddValue(Name.tx_inhibit, "off", new CProvConfigRangeList("off", "on"));
            AddValue(Name.standby_call, "on", new CProvConfigRangeList("off", "on"));
            AddValue(Name.sel, "off", new CProvConfigRangeList("off", "on"));
            AddValue(Name.id_list_top, "0", new CProvConfigRangeInt(0, 500));
            AddValue(Name.all_call_disp, "on", new CProvConfigRangeList("off", "on"));
            AddValue(Name.def_id_type, "all", new CProvConfigRangeList("indi", "group", "all"));
            AddValue(Name.def_id, "1", new CProvConfigRangeInt(1, 60000));
            AddValue(Name.def_id_list_talkgrp, "0", new CProvConfigRangeInt(0, 500));
            AddValue(Name.pri_call, "off", new CProvConfigRangeList("off", "on"));
            AddValue(Name.disp_rec, "on", new CProvConfigRangeList("off", "on"));
            AddValue(Name.gps_notice, "0", new CProvConfigRangeInt(0, 255));
            AddValue(Name.gps_interval, "120", new CProvConfigRangeInt(1, 1800));
            AddValue(Name.tac, "on", new CProvConfigRangeList("off", "on"));
            AddValue(Name.rtp_release_time, "800", new CProvConfigRangeInt(5, 15000));
            // With step 40 the accepted values are 0, 40, ... 480; for example 120 passes because
            // (120-0)%40 is 0, and 100 fails.
            AddValue(Name.jitter_size, "0", new CProvConfigRangeInt(0, 480, 40));
            AddValue(Name.disp_logout, "off", new CProvConfigRangeList("off", "on"));
        }


        /// <summary>
        /// The default bypasses the range check, and a name already present is replaced, so the
        /// latest call wins.
        /// </summary>
        void AddValue(Name name, string def, CProvConfigRange range = null)
        {
            if (values.ContainsKey(name))
                values.Remove(name);
            // The item name is the enum text, which is the key Parse later looks up in the file.
            values.Add(name, new CProvConfigItem(name.ToString(), def, range));
        }


        /// <summary>
        /// Returns null when the name is absent; otherwise the current value, and records the name
        /// in usedValues.
        /// </summary>
        public string GetStr(Name name)
        {
            string ret = null;
            if (values.ContainsKey(name) == false)
                DBG.MSG("CProvConfig.GetStr - \"{0}\" not found.\n", name.ToString());
            else {
                ret = (string)values[name].Get();
                if(usedValues.ContainsKey(name) == false)
                    usedValues.Add(name, values[name]);
            } return ret;
        }


        /// <summary>
        /// Returns 0 both when the name is missing and when the stored text is not an integer (for
        /// example "tone1"), so 0 alone does not mean success; only parsed reads are recorded as
        /// used.
        /// </summary>
        public Int32 GetInt32(Name name)
        {
            Int32 ret = 0;
            if (values.ContainsKey(name) == false)
                DBG.MSG("CProvConfig.GetInt32 - \"{0}\" not found.\n", name.ToString());
            else if (Int32.TryParse((string)values[name].Get(), out ret) == false)
                DBG.MSG("CProvConfig.GetInt32 - \"{0}\" Int32.TryParse failed.\n", name.ToString());
            else if(usedValues.ContainsKey(name) == false)
                usedValues.Add(name, values[name]);
            return ret;
        }


        /// <summary>
        /// Empties the record Parse built without touching the values themselves.
        /// </summary>
        public void ClearChangedValues()
        {
            changedValues?.Clear();
        }


        /// <summary>
        /// Returns the live dictionary, so a later ClearChangedValues or Parse also changes what
        /// the caller holds.
        /// </summary>
        public Dictionary<Name, CProvConfigItem> GetChangedValues()
        {
            return changedValues;
        }


        /// <summary>
        /// Starts a fresh usage window; reads after this point fill usedValues again.
        /// </summary>
        public void TrackingStart()
        {
            usedValues.Clear();
        }


        public void TrackingDump()
        {
        }

        
        /// <summary>
        /// Returns false when LoadBinary fails, when Parse rejects the text, or when anything
        /// throws; exceptions are logged, not rethrown.
        /// </summary>
        public bool Load(string path, string key)
        {
            bool ret = false;
            try {
                string str;
                if (LoadBinary(path, key, out str) == false)
                    DBG.MSG("CProvConfig.Load - LoadBinary failed({0}).\n", path);
                else
                    ret = Parse(str);
            } catch (Exception ex) {
                DBG.MSG("CProvConfig.Load - Exception {0}\n", ex.Message);
            }
            return ret;
        }


        /// <summary>
        /// Splits text into key=value lines, checks model_type against the app name, then applies
        /// each known key through its range. Returns true only if model_type matches and every
        /// present key passes its check.
        /// </summary>
        public bool Parse(string str)
        {
            bool ret = false;
            string[] lines;
            string iKey, iVal;
            Dictionary<string, string> dic = new Dictionary<string, string>();
            Dictionary<Name, CProvConfigItem> oldVal = new Dictionary<Name, CProvConfigItem>();
            // The reference to the old dictionary is kept before Initialize swaps in a new one; it
            // is the baseline the change comparison uses later.
            oldVal = values;
            // Resets to defaults first, so keys missing from the file fall back to their defaults
            // rather than keeping their earlier values.
            Initialize();

            lines = str.Split('\n');
            if (lines == null) {
                DBG.MSG("CProvConfig.Parse - lines is null.\n");
            } else {
                foreach (string line in lines) {
                    // split
                    int iPos = line.IndexOf('=');
                    // Lines without '=', including blank ones and a trailing empty piece after the
                    // last '\n', are logged and skipped.
                    if (iPos == -1) {
                        DBG.MSG("CProvConfig.Parse - skip line={0}\n", line);
                        continue;
                    } iKey = line.Substring(0, iPos);
                    iVal = line.Substring(iPos + 1);
                    // Removes the '\r' of CRLF line endings before quote handling.
                    iVal = iVal.TrimEnd('\r');
                    // A value starting with a quote loses its first and last characters, then \"
                    // becomes ". For example the text "a\"b" (with its outer quotes) yields a"b.
                    if(iVal.IndexOf('"') == 0)
                        iVal = iVal.Substring(1, iVal.Length - 2);
                    iVal = iVal.Replace("\\\"", "\"");
                    DBG.MSG("CProvConfig.Parse - DIC({0},{1})\n", iKey, iVal);
                    // For a repeated key the later line wins.
                    if (dic.ContainsKey(iKey))
                        dic.Remove(iKey);
                    dic.Add(iKey, iVal);
                }
                // model
                if (dic.ContainsKey(Name.model_type.ToString()) == false)
                    DBG.MSG("CProvConfig.Parse - error!! \"model_type\" not found.\n");
                else if (dic[Name.model_type.ToString()] != Xamarin.Essentials.AppInfo.Name)
                    DBG.MSG("CProvConfig.Parse - error!! \"model_type\" is different.({0}\n", dic[Name.model_type.ToString()]);
                else {
                    // From here the result is true unless a Set fails; a key missing from the file
                    // only logs a warning and keeps its default.
                    ret = true;
                    foreach (KeyValuePair<Name, CProvConfigItem> p in values) {
                        if (dic.ContainsKey(p.Value.Name) == false)
                            DBG.MSG("CProvConfig.Parse - warning!! \"{0}\" not found.\n", p.Value.Name);
                        else {
                            // A rejected value stops the loop. Items already applied keep their
                            // new values and the rest keep defaults, because the old values were
                            // replaced by Initialize.
                            if (p.Value.Set(dic[p.Value.Name]) == false) {
                                DBG.MSG("CProvConfig.Parse - SET({0},{1}) failed!!!.\n", p.Value.Name, p.Value.Get());
                                ret = false;
                                break;
                            }
                            // save changed values
                            if (oldVal.ContainsKey(p.Key)) {
                                CProvConfigItem item = oldVal[p.Key];
                                if (p.Value.Get().ToString() != item.Get().ToString())
                                    changedValues.Add(p.Key, p.Value);
                            } else 
                                changedValues.Add(p.Key, p.Value);
                        }
                    }
                }
            }
            return ret;            
        }
    }

    //----------------------------
    // Range Classes
    
    public class CProvConfigRange
    {
        public CProvConfigItem parent { get; set; }
        /// <summary>
        /// The base Check throws, so each usable range must override it.
        /// </summary>
        public virtual bool Check(string val) { throw new Xamarin.Essentials.FeatureNotSupportedException(); }
    }

    /// <summary>
    /// Inclusive integer range with an optional step counted from the minimum.
    /// </summary>
    public class CProvConfigRangeInt : CProvConfigRange
    {
        int minVal;
        int maxVal;
        int step;
        public CProvConfigRangeInt(int min, int max, int step = 1)
        {
            minVal = min;
            maxVal = max;
            this.step = step;
        }
        public override bool Check(string val)
        {
            bool ret = false;
            DBG.MSG("CProvConfigRangeInt.Check - \"{0}\"={1} : {2} - {3}, step={4}\n", parent.Name, val, minVal, maxVal, step);
            if (Int32.TryParse(val, out int iVal) == false)
                DBG.MSG("CProvConfigRangeInt.Check - \"{0}\" Int32.TryParse failed.\n", val);
            else if (iVal < minVal || iVal > maxVal)
                DBG.MSG("CProvConfigRangeInt.Check - failed.\n");
            else
                ret = (iVal - minVal) % step == 0 ? true : false;
            return ret;
        }
    }

    /// <summary>
    /// Accepts any text whose length lies within minLen..maxLen inclusive; content is not checked.
    /// </summary>
    public class CProvConfigRangeString: CProvConfigRange
    {
        int minLen;
        int maxLen;
        public CProvConfigRangeString(int minLen, int maxLen)
        {
            this.minLen = minLen;
            this.maxLen = maxLen;
        }
        public override bool Check(string val)
        {
            bool ret = false;
            DBG.MSG("CProvConfigRangeString.Check - \"{0}\"=\"{1}\"(len={2}) : len ({3} - {4})\n", parent.Name, val, val.Length, minLen, maxLen);
            if (val.Length < minLen || val.Length > maxLen)
                DBG.MSG("CProvConfigRangeString.Check - failed.\n");
            else
                ret = true;
            return ret;
        }
    }

    /// <summary>
    /// Accepts only values equal to one of the listed strings, using exact ordinal equality.
    /// </summary>
    public class CProvConfigRangeList: CProvConfigRange
    {
        string[] strArray;
        public CProvConfigRangeList(string[] list)
        {
            strArray = list;
        }
        public CProvConfigRangeList(string s1, string s2 = null, string s3 = null, string s4 = null,
            string s5 = null, string s6 = null, string s7 = null, string s8 = null, string s9 = null, string s10 = null)
        {
            // Null arguments are skipped, so the array holds only the given values in order; for
            // ("off", "on") it becomes two entries.
            strArray = new string[0];
            if (s1 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s1;  }
            if (s2 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s2; }
            if (s3 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s3; }
            if (s4 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s4; }
            if (s5 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s5; }
            if (s6 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s6; }
            if (s7 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s7; }
            if (s8 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s8; }
            if (s9 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s9; }
            if (s10 != null) { Array.Resize(ref strArray, strArray.Length + 1); strArray[strArray.Length - 1] = s10; }
        }
        /// <summary>
        /// A linear scan is used; a null val matches nothing here because null parameters were
        /// never stored.
        /// </summary>
        public override bool Check(string val)
        {
            bool ret = false;
            foreach (string str in strArray) {
                if (str == val) {
                    ret = true;
                    break;
                }
            }
            if(ret == false)
                DBG.MSG("CProvConfigRangeList.Check - \"{0}\"=\"{1}\" not supported.\n", parent.Name, val);
            return ret;
        }
    }


    // -------------------------
    // Item Classes
    public class CProvConfigItem
    {
        /// <summary>
        /// Holds one setting as an object, but Set casts the value to string, so only string values
        /// can be assigned.
        /// </summary>
        public string   Name { get; }
        public object   DefVal { get; }
        object Val;
        CProvConfigRange range;

        public CProvConfigItem(string name, object defVal, CProvConfigRange range)
        {
            Name = name;
            DefVal = defVal;
            Val = defVal;
            this.range = range;
            // The range keeps a back reference to this item so its log messages can name the
            // setting.
            if (this.range != null)
                this.range.parent = this;
        }
        /// <summary>
        /// Dispatches to the range's Check; with no range any value is accepted. Val changes only
        /// on success, so a rejected value leaves the previous one in place.
        /// </summary>
        public bool Set(object val)
        {
            bool ret = false;
            if (range == null)
                ret = true;
            else if (range is CProvConfigRangeInt)
                ret = (range as CProvConfigRangeInt).Check((string)val);
            else if (range is CProvConfigRangeString)
                ret = (range as CProvConfigRangeString).Check((string)val);
            else if (range is CProvConfigRangeList)
                ret = (range as CProvConfigRangeList).Check((string)val);
            else
                ret = false;
            if (ret == true)
                Val = val;
            return ret;
        }
        public object Get()
        {
            return Val;
        }
        /// <summary>
        /// Restores the default without any range check.
        /// </summary>
        public void Default()
        {
            Val = DefVal;
        }
    }
    /// <summary>
    /// Parses CSV ID rows into lookup tables for group, talkgroup, individual and telephone
    /// entries, tracks group priority flags, and works out which entry numbers changed since the
    /// previous parse.
    /// </summary>
    public class CProvIdList : CProvBase
    {
        // -------------- static

        // -------------- definition

        // -------------- property

        // -------------- member var


        Dictionary<int, bool>           groupPriority;
        /// <summary>
        /// Group entries followed by talkgroup entries, keyed by ID; Get uses this for Group
        /// lookups so both kinds resolve.
        /// </summary>
        CProvIdListItemList             group_talkgroup;
        CProvIdListItemList             group;
        CProvIdListItemList             talkgroup;
        CProvIdListItemList             individual;
        CProvIdListItemList             telephone;
        /// <summary>
        /// All accepted rows keyed by entry number; it is also the baseline for the next parse's
        /// change detection.
        /// </summary>
        Dictionary<int, CProvIdListItem> indexDic;
        /// <summary>
        /// Entry numbers that differ from the previous parse: removed or modified rows map to their
        /// old item, and new rows map to a placeholder holding only the entry number.
        /// </summary>
        Dictionary<int, CProvIdListItem> changedDic;
        readonly int maxEntryNo = 500;
        readonly int maxNameLength = 32;
        readonly int maxTelLength = 31;
        readonly int maxId = 60000;
        readonly int minId = 1;

        // -------------- method

        public CProvIdList()
        {
            Initialize();
        }

        public void Initialize()
        {
            groupPriority = new Dictionary<int, bool>();
            group_talkgroup = new CProvIdListItemList();
            group = new CProvIdListItemList();
            talkgroup = new CProvIdListItemList();
            individual = new CProvIdListItemList();
            telephone = new CProvIdListItemList();
            indexDic = new Dictionary<int, CProvIdListItem>();
            changedDic = new Dictionary<int, CProvIdListItem>();
        }


        /// <summary>
        /// Returns false when LoadBinary fails, when Parse fails, or when an exception escapes;
        /// exceptions are logged only.
        /// </summary>
        public bool Load(string path, string key)
        {
            bool ret = false;
            try {
                string str;
                if (LoadBinary(path, key, out str) == false)
                    DBG.MSG("CProvIdList.Load - LoadBinary failed({0}).\n", path);
                else
                    ret = Parse(str);
            } catch (Exception ex) {
                DBG.MSG("CProvIdList.Load - Exception {0}\n", ex.Message);
            }
            return ret;
        }


        /// <summary>
        /// Rebuilds every table from CSV text. Rows with too few columns or unparsable fields are
        /// skipped, while out-of-range lengths, IDs or call types throw and discard the whole
        /// result.
        /// </summary>
        bool Parse(string str)
        {
            bool ret = false;
            List<string[]> csvArray;
            CProvIdListItem tmpItem;
            Dictionary<int, CProvIdListItem> prevIndexDic;

            groupPriority.Clear();
            group_talkgroup.Clear();
            group.Clear();
            talkgroup.Clear();
            individual.Clear();
            telephone.Clear();
            // Tables are emptied before parsing, so when KCsv.Parse fails they remain empty and
            // indexDic is a new empty dictionary.
            changedDic.Clear();
            // backup prev values
            prevIndexDic = indexDic;
            // The previous index is kept aside only for the comparison below.
            indexDic = new Dictionary<int, CProvIdListItem>();

            try {
                if (CyviLix.KCsv.Parse(str, out csvArray) == true) {
                    foreach (string[] cols in csvArray) {
                        // A row needs at least the columns through Talkgroup (10 columns),
                        // otherwise it is silently skipped.
                        if (cols.Length < (int)CProvIdListItem.Item.Talkgroup + 1)
                            continue;
                        // The item keeps a reference to the CSV column array, so edits through
                        // items change the stored row.
                        tmpItem = new CProvIdListItem(cols);
                        // Skips rows whose entry number is non-numeric or above 500, or whose name
                        // is missing or empty.
                        if (tmpItem.Get(CProvIdListItem.Item.EntryNo, out int entryNo) == false
                            || entryNo > maxEntryNo
                            || tmpItem.Get(CProvIdListItem.Item.Name, out string name) == false
                            || name.Length == 0)
                            continue;
                        // check length
                        if (name.Length > maxNameLength)
                            throw new Exception($"name is too long. (len={name.Length}, limit={maxNameLength})");
                        // A non-numeric call type skips the row, while a numeric one outside 1..3
                        // throws.
                        if (tmpItem.Get(CProvIdListItem.Item.CallType, out int calltype) == false)
                            continue;
                        if (calltype < 1 || calltype > 3)
                            throw new Exception($"calltype out of range. (calltype={calltype}, range=1-3");
                        // Type 3 in the file is rewritten in the row itself, so the stored item
                        // reports the Tel value from then on.
                        if (calltype == 3) {
                            calltype = (int)CCallInfo.CallTypes.Tel; // for calltype == 3.
                            tmpItem.items[(int)CProvIdListItem.Item.CallType] = calltype.ToString();
                        }
                        switch ((CCallInfo.CallTypes)calltype) {
                            case CCallInfo.CallTypes.Group:
                                if (tmpItem.Get(CProvIdListItem.Item.ID, out int id) == false)
                                    continue;
                                else {
                                    if (id < minId || id > maxId)
                                        throw new Exception($"ID out of range. (id={id}, range={minId}-{maxId})");
                                    // A group row lacking a numeric Priority column (an 11th
                                    // column) or Talkgroup flag is skipped entirely.
                                    if (tmpItem.Get(CProvIdListItem.Item.Priority, out int priority) == false)
                                        continue;
                                    if (tmpItem.Get(CProvIdListItem.Item.Talkgroup, out int isTalkgroup) == false)
                                        continue;
                                    // A talkgroup flag of 0 files the row as a plain group; any
                                    // other number makes it a talkgroup.
                                    if (isTalkgroup == 0)
                                        group.Add(id.ToString(), tmpItem);
                                    else
                                        talkgroup.Add(id.ToString(), tmpItem);
                                    // set prority flag (the first entry of an ID wins, as in the lists)
                                    groupPriority.TryAdd(id, priority != 0 ? true : false);
                                }                                
                                // Only rows that reach the end of the switch are indexed; every
                                // continue above leaves them out of indexDic.
                                break;
                            case CCallInfo.CallTypes.Individual:
                                if (tmpItem.Get(CProvIdListItem.Item.ID, out id) == false)
                                    continue;
                                else {
                                    if (id < minId || id > maxId)
                                        throw new Exception($"ID out of range. (id={id}, range={minId}-{maxId})");
                                    // If the same individual ID appears twice, the list keeps the
                                    // first row, but both rows are still indexed by their entry
                                    // numbers.
                                    individual.Add(id.ToString(), tmpItem);
                                }
                                break;
                            case CCallInfo.CallTypes.Tel:
                                // Telephone rows use the raw ID column as the key, so it need not
                                // be numeric.
                                if (tmpItem.Get(CProvIdListItem.Item.ID, out string tel) == false)
                                    continue;
                                else {
                                    // check length
                                    if (tel.Length > maxTelLength)
                                        throw new Exception($"tel is too long. (len={tel.Length}, limit={maxTelLength})");
                                    telephone.Add(tel, tmpItem);
                                }
                                break;
                            // Call type values not matched by the cases are skipped without
                            // indexing.
                            default:
                                continue;
                        }
                        // for set/get by index
                        indexDic.Add(entryNo, tmpItem);

                    }
                    // make group_talkgroup
                    foreach (CProvIdListItem item in group.GetArray()) {
                        if (item.Get(CProvIdListItem.Item.ID, out int tmpId) == true) {
                            group_talkgroup.Add(tmpId.ToString(), item);
                        }
                    }
                    foreach (CProvIdListItem item in talkgroup.GetArray()) {
                        if (item.Get(CProvIdListItem.Item.ID, out int tmpId) == true) {
                            group_talkgroup.Add(tmpId.ToString(), item);
                        }
                    }
                    // check change
                    foreach (KeyValuePair<int, CProvIdListItem> p in prevIndexDic) {
                        // Old rows that are now missing or differ in any column are reported with
                        // their previous content.
                        if (p.Value.Get(CProvIdListItem.Item.EntryNo, out int entryNo)) {
                            if (indexDic.TryGetValue(entryNo, out tmpItem) == false)
                                changedDic.Add(entryNo, p.Value);
                            else {
                                // Compare joins all columns, so a change in any field, or a
                                // different column count, counts as changed.
                                if (p.Value.Compare(tmpItem) != 0) // not equal
                                    changedDic.Add(entryNo, p.Value);
                            }
                        }
                    }
                    // New entry numbers are reported with a one-column placeholder, so the caller
                    // receives only the number and no other fields.
                    foreach (KeyValuePair<int, CProvIdListItem> p in indexDic) {
                        if (p.Value.Get(CProvIdListItem.Item.EntryNo, out int entryNo)) {
                            if (prevIndexDic.TryGetValue(entryNo, out tmpItem) == false)
                                changedDic.Add(entryNo, new CProvIdListItem(new string[] { entryNo.ToString() }));
                        }
                    }
                    // save values is ok.
                    ret = true;
                }
            } catch (Exception ex) {
                // Any thrown error, including a repeated entry number making indexDic.Add throw,
                // ends here; every table is emptied, and the previous index is no longer kept.
                DBG.MSG("CProvIdList.Parse - Exception {0}\n", ex.Message);
                // clear values
                groupPriority.Clear();
                group_talkgroup.Clear();
                group.Clear();
                talkgroup.Clear();
                individual.Clear();
                telephone.Clear();
                changedDic.Clear();
                indexDic.Clear();
                ret = false;
            }
            return ret;
        }


        public void ClearChangedIds()
        {
            changedDic?.Clear();
        }


        /// <summary>
        /// Returns the live dictionary; the next Parse or ClearChangedIds clears the same instance.
        /// </summary>
        public Dictionary<int, CProvIdListItem> GetChangedIds()
        {
            return changedDic;
        }


        /// <summary>
        /// The index is the entry number from the CSV, not a position, so numbers may have gaps.
        /// </summary>
        public bool GetItemFromIndex(int index, out CProvIdListItem item)
        {
            return indexDic.TryGetValue(index, out item);
        }



        public int GetItemCount()
        {
            return indexDic.Count;
        }


        /// <summary>
        /// Lookup by ID text and call type. The Group case also finds talkgroups, and any other
        /// call type returns false with null output.
        /// </summary>
        public bool Get(string id, CCallInfo.CallTypes callType, CProvIdListItem.Item item, out string output)
        {
            bool ret = false;
            output = null;
            switch (callType) {
                case CCallInfo.CallTypes.Group:
                    ret = group_talkgroup.Get(id, item, out output);
                    break;
                case CCallInfo.CallTypes.Individual:
                    ret = individual.Get(id, item, out output);
                    break;
                case CCallInfo.CallTypes.Tel:
                    ret = telephone.Get(id, item, out output);
                    break;
            }
            return ret;
        }


        /// <summary>
        /// Hands out the internal list instances, which later Parse calls clear and refill in
        /// place.
        /// </summary>
        public bool GetIdList(CCallInfo.CallTypes callType, bool isTalkgroup, out CProvIdListItemList output)
        {
            bool ret = false;
            output = null;
            switch (callType) {
                case CCallInfo.CallTypes.Group:
                    if (isTalkgroup)
                        output = talkgroup;
                    else
                        output = group;
                    ret = true;
                    break;
                case CCallInfo.CallTypes.Individual:
                    output = individual;
                    ret = true;
                    break;
                case CCallInfo.CallTypes.Tel:
                    output = telephone;
                    ret = true;
                    break;
            }
            return ret;
        }


        /// <summary>
        /// Unknown IDs return false; for an ID listed more than once, the first row's priority
        /// applies.
        /// </summary>
        public bool IsPriority(int id)
        {
            bool ret = false;
            if (groupPriority.ContainsKey(id))
                ret = groupPriority[id];
            return ret;
        }
    }

    /// <summary>
    /// Pairs an ID map for lookup with a list that keeps rows in insertion order.
    /// </summary>
    public class CProvIdListItemList
    {
        // -------------- static

        // -------------- definition

        // -------------- property

        // -------------- member var

        private Dictionary<string, CProvIdListItem> map = new Dictionary<string, CProvIdListItem>();
        private List<CProvIdListItem> array = new List<CProvIdListItem>();

        // -------------- method

        public void Clear()
        {
            map.Clear();
            array.Clear();
        }

        /// <summary>
        /// A duplicate ID is ignored, so the first row added for an ID wins in both the map and the
        /// list.
        /// </summary>
        public void Add(string id, CProvIdListItem item)
        {
            if (map.ContainsKey(id) == false) {
                map.Add(id, item);
                array.Add(item);
            }
        }

        public bool Contains(string id)
        {
            return map.ContainsKey(id);
        }

        public bool Get(string id, CProvIdListItem.Item item, out string output)
        {
            bool ret = false;
            output = null;
            if (map.TryGetValue(id, out CProvIdListItem item0) == true) {
                ret = item0.Get(item, out output);
            }
            return ret;
        }

        /// <summary>
        /// Output is 0 and the result false when the ID is unknown or the column is not an integer.
        /// </summary>
        public bool Get(string id, CProvIdListItem.Item item, out int output)
        {
            bool ret = false;
            output = 0;
            if (map.TryGetValue(id, out CProvIdListItem item0) == true) {
                ret = item0.Get(item, out output);
            }
            return ret;
        }

        /// <summary>
        /// Returns the internal list itself, not a copy.
        /// </summary>
        public List<CProvIdListItem> GetArray()
        {
            return array;
        }

    }


    /// <summary>
    /// One CSV row; Item values are column positions, so their order must match the file layout.
    /// </summary>
    public class CProvIdListItem
    {
        // -------------- static

        // -------------- definition

        public enum Item
        {
            EntryNo,
            Tenant,
            Name,
            Yomi,
            CallType,
            ID,
            Beep,
            BeepType,
            BeepCnt,
            Talkgroup,
            Priority
        }

        // -------------- property

        // -------------- member var

        public string[] items;


        // -------------- method


        public CProvIdListItem(string[] items)
        {
            this.items = items;
        }

        /// <summary>
        /// Fails when the row is shorter than the requested column; an empty column still succeeds
        /// with "".
        /// </summary>
        public bool Get(Item item, out string output)
        {
            bool ret = false;
            output = null;
            if (items == null)
                DBG.MSG("CProvIdListItem.Get - items is null.\n");
            else if (items.Length <= (int)item)
                DBG.MSG("CProvIdListItem.Get - item({0}) not found.\n", item.ToString());
            else {
                output = items[(int)item];
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Fails for short rows and for non-numeric text; output is 0 in both cases.
        /// </summary>
        public bool Get(Item item, out int output)
        {
            bool ret = false;
            output = 0;
            if (items == null)
                DBG.MSG("CProvIdListItem.Get - items is null.\n");
            else if (items.Length <= (int)item)
                DBG.MSG("CProvIdListItem.Get - item({0}) not found.\n", item.ToString());
            else {
                ret = Int32.TryParse(items[(int)item], out output);
            }
            return ret;
        }

        /// <summary>
        /// Joins each row's columns with a trailing comma and compares the strings. Callers only
        /// test for zero: {"1","a"} gives "1,a," and {"1","a",""} gives "1,a,,", so they differ.
        /// </summary>
        public int Compare(CProvIdListItem item)
        {
            StringBuilder thisStr = new StringBuilder();
            StringBuilder compareStr = new StringBuilder();

            foreach (string s in items)
                thisStr.AppendFormat("{0},", s);
            foreach (string s in item.items)
                compareStr.AppendFormat("{0},", s);
            return thisStr.ToString().CompareTo(compareStr.ToString());
        }
    }


}
