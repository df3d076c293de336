/*
 * Wraps one CSV row of the status list and uses the Item enum value as the column index for reads
 * and writes: EntryNo is 0, Status is 1 and Enable is 2.
 */
using CyviLix;

namespace IpRadio.Dispatcher
{
  public class CProvStatusListItem
  {
    public enum Item
    {
      EntryNo,
      Status,
      Enable,
    }

    /// <summary>
    /// The array is kept as given to the constructor, so Set also writes into the caller's array.
    /// </summary>
    private string[] items;

    public CProvStatusListItem(string[] items)
    {
      this.items = items;
    }

    public bool Get(Item item, out string output)
    {
      bool fReturn = false;

      output = null;
      if (items == null) {
        DBG.MSG("CProvStatusListItem.Get - items is null.\n");
        goto END;
      }

      if (items.Length <= (int)item) {
        DBG.MSG("CProvStatusListItem.Get - item({0}) not found.\n", item.ToString());
        goto END;
      }

      output = items[(int)item];
      fReturn = true;

    END:;
      return fReturn;
    }

    public bool Get(Item item, out int output)
    {
      bool fReturn = false;

      output = 0;
      if (items == null) {
        DBG.MSG("CProvStatusListItem.Get - items is null.\n");
        goto END;
      }

      if (items.Length <= (int)item) {
        DBG.MSG("CProvStatusListItem.Get - item({0}) not found.\n", item.ToString());
        goto END;
      }

      // Output is 0 both when the text is not an integer and when the row is too short. Only the
      // return value tells these cases apart.
      fReturn = int.TryParse(items[(int)item], out output);

    END:;
      return fReturn;
    }

    public bool Set(Item item, string val)
    {
      bool fReturn = false;

      if (items == null) {
        DBG.MSG("CProvStatusListItem.Set - items is null.\n");
        goto END;
      }

      if (items.Length <= (int)item) {
        DBG.MSG("CProvStatusListItem.Set - item({0}) not found.\n", item.ToString());
        goto END;
      }

      items[(int)item] = val;
      fReturn = true;

    END:;
      return fReturn;
    }

    /// <summary>
    /// Stores the number as its decimal text, so a later string Get returns, for example, "5" for
    /// 5.
    /// </summary>
    public bool Set(Item item, int val)
    {
      return Set(item, val.ToString());
    }
  }
}
