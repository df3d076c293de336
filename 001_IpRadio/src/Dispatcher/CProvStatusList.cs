/*
 * Loads a provisioning file through the base class, splits it as CSV and keeps only enabled rows
 * whose entry number is at most 10. A missing status name is filled in from the entry number.
 * GetArray hands out the kept list itself, so a later Load changes what earlier callers hold.
 */
using System;
using System.Collections.Generic;

using CyviLix;

namespace IpRadio.Dispatcher
{
  public class CProvStatusList : CProvBase
  {
    private readonly int maxEntryNo = 10;

    private List<CProvStatusListItem> array = new List<CProvStatusListItem>();

    public CProvStatusList()
    {
      Initialize();
    }

    public void Initialize()
    {
      array = new List<CProvStatusListItem>();
    }

    public List<CProvStatusListItem> GetArray()
    {
      return array;
    }

    public bool Load(string path, string key)
    {
      bool fReturn = false;

      try {
        if (!LoadBinary(path, key, out string str))
          DBG.MSG("CProvStatusList.Load - LoadBinary failed({0}).\n", path);
        else
          fReturn = Parse(str);
      }
      catch (Exception e) {
        DBG.MSG("CProvStatusList.Load - Exception {0}\n", e.Message);
      }

      return fReturn;
    }

    private bool Parse(string str)
    {
      bool fReturn = false;

      // The list is cleared before the CSV is checked, so a failed parse leaves it empty. A failed
      // LoadBinary leaves it untouched.
      array.Clear();
      if (KCsv.Parse(str, out List<string[]> array_list)) {
        foreach (string[] items in array_list) {
          // Enable is column 2, so a row with exactly two fields passes this check but is then
          // dropped because Enable cannot be read.
          if (items.Length >= 2) {
            CProvStatusListItem item = new CProvStatusListItem(items);

            if (item.Get(CProvStatusListItem.Item.EntryNo, out int entryNo) &&
              entryNo <= maxEntryNo &&
              item.Get(CProvStatusListItem.Item.Enable, out int enable) &&
              enable != 0 &&      // 設定が有効
              item.Get(CProvStatusListItem.Item.Status, out string statusName)) {
              // Example: "3,,1" is kept with its status set to "3", while "3,Busy,0" is skipped as
              // disabled.
              if (string.IsNullOrEmpty(statusName)
                && (!item.Get(CProvStatusListItem.Item.EntryNo, out statusName)
                || !item.Set(CProvStatusListItem.Item.Status, statusName))) {
                continue;
              }
              array.Add(item);
            }
          }
        }
        fReturn = true;
      }

      return fReturn;
    }
  }
}
