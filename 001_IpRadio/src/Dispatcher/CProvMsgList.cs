/*
 * Loads a provisioning file through the base class, splits it as CSV and keeps the rows that have
 * an entry number and a non-empty message. GetMsgArray and IsMsgEnable then read that kept list.
 * Load must run first, because the list starts empty and only Parse fills it.
 */
using System;
using System.Collections.Generic;

using CyviLix;

namespace IpRadio.Dispatcher
{
  public class CProvMsgList : CProvBase
  {
    private int maxMsgLength { get { return 32; } }
    private readonly int maxEntryNo = 10;

    /// <summary>
    /// Holds only the rows that passed Parse's checks, in file order. Parse clears it before
    /// refilling it and again on any failure.
    /// </summary>
    private List<CProvMsgListItem> array;

    public CProvMsgList()
    {
      Initialize();
    }

    public void Initialize()
    {
      array = new List<CProvMsgListItem>();
    }

    public string[] GetMsgArray()
    {
      List<string> entryList = new List<string>();

      foreach (CProvMsgListItem item in array) {
        if (item.Get(CProvMsgListItem.Item.Message, out string entry) && !string.IsNullOrEmpty(entry))
          entryList.Add(entry);
      }
      return entryList.ToArray();
    }

    public bool Load(string path, string key)
    {
      bool fReturn = false;

      try {
        // If LoadBinary fails, Parse is never reached, so the entries loaded earlier stay in
        // place.
        if (!LoadBinary(path, key, out string str))
          DBG.MSG("CProvMsgList.Load - LoadBinary failed({0}).\n", path);
        else
          fReturn = Parse(str);
      }
      catch (Exception e) {
        DBG.MSG("CProvMsgList.Load - Exception {0}\n", e.Message);
      }

      return fReturn;
    }

    private bool Parse(string str)
    {
      bool fReturn = false;

      array.Clear();
      try {
        if (KCsv.Parse(str, out List<string[]> array_list )) {
          foreach (string[] items in array_list) {
            if (items.Length >= 1) {
              CProvMsgListItem item = new CProvMsgListItem(items);

              // Rows are skipped without error if the first field is not an integer or is above
              // 10, or if the second field is missing or empty, e.g. "12,Hello" or "3,".
              if (item.Get(CProvMsgListItem.Item.EntryNo, out int entryNo) &&
                entryNo <= maxEntryNo &&
                item.Get(CProvMsgListItem.Item.Message, out string msg) &&
                !string.IsNullOrEmpty(msg)) {
                // One message over 32 characters rejects the whole file. The exception is caught
                // below, the list is emptied and Load returns false.
                if (msg.Length > maxMsgLength) {
                  throw new Exception(string.Format("msg is too long. (len={0})", msg.Length));
                }
                array.Add(item);
              }
            }
          }
          fReturn = true;
        }
      }
      catch (Exception e) {
        DBG.MSG("CProvMsgList.Parse - Exception {0}", e.Message);
        array.Clear();
        fReturn = false;
      }

      return fReturn;
    }

    // Message テキストの登録チェック
    //   0：未登録
    //   1：登録あり
    public bool IsMsgEnable()
    {
      string entry;

      foreach (CProvMsgListItem item in array) {
        if (item.Get(CProvMsgListItem.Item.Message, out entry)) {
          return true;
        }
      }
      return false;
    }
  }
}
