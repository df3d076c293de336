/*
 * Keeps a call history as a ring of at most maxCount JSON files, each named by its slot number,
 * plus config.json holding currentIndex, the next slot to write. Initialize reads currentIndex
 * first and then loads the slots starting there, so entries arrive in ring order. Each new call
 * becomes a CHistoryEntry, is added to EntryList and to historyDic under its slot, and is written
 * over that slot's file. currentIndex then advances and the config is saved.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CyviLix;

namespace IpRadio.Dispatcher
{
    /// <summary>
    /// One history record. Export and Import convert it to and from a flat JSON object with the
    /// fields Datetime, DstID, SrcID, CallType, TelNumber and Message.
    /// </summary>
    public class CHistoryEntry
    {
        public DateTime Datetime;

        public ushort DstID { get; set; }
        public ushort SrcID { get; set; }

        public CCallInfo.CallTypes CallType { get; set; }
        public string TelNumber = string.Empty;
        public string Message = string.Empty;

        /* Method */
        public void SetEntry(CCallInfo callInfo)
        {
            this.CallType = callInfo.CallType;
            this.DstID = callInfo.DstID;
            this.SrcID = callInfo.SrcID;
            this.TelNumber = callInfo.TelNumber;
            this.Message = callInfo.GetMessage();
            // The timestamp is taken when the entry is built, not from the call information.
            this.Datetime = DateTime.Now;
        }
        public void Clear()
        {
            Datetime = DateTime.Now;
            DstID = 0;
            SrcID = 0;
            CallType = CCallInfo.CallTypes.None;
            TelNumber = string.Empty;
            Message = string.Empty;
        }
        public string Export()
        {
            KJson json = new KJson();
            // Datetime is stored as its tick count and CallType as the enum name; Import reverses
            // both.
            json.SetValue(null, "Datetime", Datetime.Ticks);
            json.SetValue(null, "DstID", DstID);
            json.SetValue(null, "SrcID", SrcID);
            json.SetValue(null, "CallType", CallType.ToString());
            json.SetValue(null, "TelNumber", TelNumber);
            json.SetValue(null, "Message", Message);
            return json.Export(false);
        }
        public bool Import(string data)
        {
            bool bRet = false;
            KJson kjson = new KJson();
            // Clear runs first, so a failed import leaves an entry holding default values.
            Clear();
            if (kjson.Import(data) == false)
            {
                DBG.MSG("CHistoryEntry.Import - kjson.Import failed\n");
                return bRet;
            }
            long work;
            // Datetime, DstID, SrcID and CallType are required, and a missing one makes Import
            // return false. TelNumber and Message are only logged when missing.
            if (kjson.GetValue(null, "Datetime", out work) == false)
            {
                DBG.MSG("CHistoryEntry.Import - kjson.GetValue(\"Datetime\") failed\n");
                return bRet;
            }
            else
            {
                Datetime = new DateTime(work);
            }
            if (kjson.GetValue(null, "DstID", out work) == false)
            {
                DBG.MSG("CHistoryEntry.Import - kjson.GetValue(\"DstID\") failed\n");
                return bRet;
            }
            else
            {
                // The id is read as a long and cast to ushort; in an unchecked context, values
                // above 65535 keep only their low 16 bits.
                DstID = (ushort)work;
            }
            if (kjson.GetValue(null, "SrcID", out work) == false)
            {
                DBG.MSG("CHistoryEntry.Import - kjson.GetValue(\"SrcID\") failed\n");
                return bRet;
            }
            else
            {
                SrcID = (ushort)work;
            }
            string str;
            if (kjson.GetValue(null, "CallType", out str) == false)
            {
                DBG.MSG("CHistoryEntry.Import - kjson.GetValue(\"CallType\") failed\n");
                return bRet;
            }
            else
            {
                CallType = KEnum.ParseEx<CCallInfo.CallTypes>(str, CCallInfo.CallTypes.Individual);
            }
            if (kjson.GetValue(null, "TelNumber", out str) == false)
            {
                DBG.MSG("CHistoryEntry.Import - kjson.GetValue(\"TelNumber\") failed\n");
            }
            TelNumber = str;

            if (kjson.GetValue(null, "Message", out str) == false)
            {
                DBG.MSG("CHistoryEntry.Import - kjson.GetValue(\"Message\") failed\n");
            }
            Message = str;

            bRet = true;
            return bRet;
        }
    }


    public class CHistory
    {
        private string rootFolder;
        private string configFileName;
        private int currentIndex;

        //Member
        public int maxCount = 100;
        /// <summary>
        /// EntryList holds loaded and added entries oldest first, capped at maxCount. historyDic
        /// holds the same entries keyed by the file slot they live in.
        /// </summary>
        public List<CHistoryEntry> EntryList = new List<CHistoryEntry>();

        private Dictionary<int, CHistoryEntry> historyDic = new Dictionary<int, CHistoryEntry>();

        public CHistory()
        {
        }
        public CHistory(string path)
        {
            rootFolder = path;
            KFile.CreateDirectory(rootFolder);
            // rootFolder is joined to file names by plain concatenation, so the path given must
            // already end with a directory separator.
            configFileName = rootFolder + "config.json";
        }
        public void Initialize()
        {
            LoadConfig();
            LoadHistory();
            KFile.DumpDirectory(rootFolder);
        }

        public void SetMaxCount(int count) { maxCount = count; }
        public int GetCurrentIndex() { return currentIndex; }
        public Dictionary<int, CHistoryEntry> GetHistoryDic() { return historyDic; }

        //Method
        public void AddEntry(CHistoryEntry entry)
        {
            // Once the list holds maxCount entries, the oldest one at position 0 is dropped before
            // the new one is appended.
            if (EntryList.Count == maxCount)
            {
                EntryList.RemoveAt(0);
            }
            EntryList.Add(entry);
        }
        public void AddEntry(CCallInfo callInfo)
        {
            CHistoryEntry last = new CHistoryEntry();
            last.SetEntry(callInfo);
            if (EntryList.Count == maxCount)
            {
                EntryList.RemoveAt(0);
            }
            // SaveHistory adds the entry to EntryList and historyDic as well as writing the slot
            // file.
            SaveHistory(last);
        }
        public void ClearEntry()
        {
            EntryList.Clear();
        }
        public void Dump()
        {
            DBG.MSG("HistroyList Count={0}\n", EntryList.Count);
            foreach (CHistoryEntry entry in EntryList)
            {
                DBG.MSG("[ Time={0}, calltype={1}, Src={2}, Dst={3}, Tel={4}, MSG={5} ] \n", entry.Datetime.ToString(), entry.CallType, entry.SrcID, entry.DstID, entry.TelNumber, entry.Message);
            }
        }

        private bool LoadConfig()
        {
            bool bRet = false;
            byte[] work;
            KFile file = new KFile();
            KJson kjson = new KJson();
            try
            {
                if (file.OpenFile(configFileName) == true)
                {
                    work = new byte[file.GetLength()];
                    int size = file.Read(work, 0, work.Length);
                    file.CloseFile();
                    // The whole file is decoded as UTF-8 and only currentIndex is taken from it. A
                    // missing or unreadable file leaves currentIndex unchanged.
                    string data = KBytes.GetByteStringUTF8(work, 0, work.Length);
                    if (kjson.Import(data) == true)
                    {
                        long val;
                        if (kjson.GetValue(null, "currentIndex", out val) == true)
                        {
                            currentIndex = (int)val;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DBG.MSG("CHistory.LoadConfig - Exception {0}\n", ex.Message);
            }
            return bRet;
        }
        private bool SaveConfig()
        {
            bool bRet = false;
            KJson kjson = new KJson();
            byte[] work;
            KFile file = new KFile();
            try
            {
                if (file.CreateFile(configFileName) == true)
                {
                    kjson.SetValue(null, "currentIndex", currentIndex);
                    work = Encoding.UTF8.GetBytes(kjson.Export(false));
                    file.Write(work, 0, work.Length);
                    file.CloseFile();
                }
            }
            catch (Exception ex)
            {
                DBG.MSG("CHistory.SaveConfig - Exception {0}\n", ex.Message);
            }
            return bRet;
        }
        private void ClearConfig()
        {
            if (KFile.FileExists(configFileName) == true)
            {
                KFile.DeleteFile(configFileName);
            }
        }

        private bool LoadHistory()
        {
            bool bRet = false;
            byte[] work;
            string data;
            string filename;
            KFile file = new KFile();
            // The walk starts at currentIndex and wraps at maxCount, which visits the oldest slot
            // first. With maxCount 100 and currentIndex 40, slots 40..99 and then 0..39 are read,
            // and missing files are skipped.
            int index = currentIndex;
            try
            {
                CHistoryEntry entry;
                for (int i = 0; i < maxCount; i++)
                {
                    filename = rootFolder + index.ToString() + ".json";
                    if (file.OpenFile(filename) == false)
                    {
                        index++;
                        if (index >= maxCount)
                        {
                            index = 0;
                        }
                        continue;
                    }
                    work = new byte[file.GetLength()];
                    int size = file.Read(work, 0, work.Length);
                    file.CloseFile();
                    data = KBytes.GetByteStringUTF8(work, 0, work.Length);
                    entry = new CHistoryEntry();
                    // Only entries that import successfully are kept.
                    if (entry.Import(data))
                    {
                        AddEntry(entry);
                        historyDic.Add(index, entry);
                    }
                    index++;
                    if (index >= maxCount)
                    {
                        index = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                DBG.MSG("CHistory.LoadHistory - Exception {0}\n", ex.Message);
            }

            return bRet;
        }
        private void SaveHistory(CHistoryEntry newHistoryEntry)
        {
            KJson json = new KJson();
            string filename;
            byte[] work;
            KFile file = new KFile();
            try
            {
                // The slot being written may still hold an entry from a full lap ago. That entry
                // is removed so historyDic keeps one entry per slot.
                if (historyDic.ContainsKey(currentIndex))
                {
                    historyDic.Remove(currentIndex);
                }
                historyDic.Add(currentIndex, newHistoryEntry);

                AddEntry(newHistoryEntry);
            }
            catch (Exception ex)
            {
                DBG.MSG("CHistory.SaveHistory - Exception {0}\n", ex.Message);
            }
            // The slot file is overwritten with the new entry's JSON. Starting from slot 0 with
            // maxCount 100, the 101st call replaces 0.json.
            filename = rootFolder + currentIndex.ToString() + ".json";
            if (file.CreateFile(filename) == true)
            {
                work = Encoding.UTF8.GetBytes(newHistoryEntry.Export());
                file.Write(work, 0, work.Length);
                file.CloseFile();
            }
            // currentIndex moves to the next slot, wrapping from 99 to 0 when maxCount is 100. It
            // is saved at once so that a later Initialize resumes at that slot.
            currentIndex = (currentIndex + 1) % maxCount;
            SaveConfig();
        }
        public void ClearHistory()
        {
            string filename;
            int index = currentIndex;
            // Each slot is visited once, starting at currentIndex, and any existing file is
            // deleted. The list, config file, dictionary and index are then reset to an empty ring
            // starting at slot 0.
            for (int i = 0; i < maxCount; i++)
            {
                filename = rootFolder + index.ToString() + ".json";
                if (KFile.FileExists(filename) == true)
                {
                    KFile.DeleteFile(filename);
                }
                index++;
                if (index >= maxCount)
                {
                    index = 0;
                }
            }
            ClearEntry();
            ClearConfig();
            historyDic.Clear();
            currentIndex = 0;
        }
    }
}
