/*
 * Wraps one CSV row of the message list and reads a field by using the Item enum value as the
 * column index: EntryNo is column 0 and Message is column 1.
 */
using CyviLix;

namespace IpRadio.Dispatcher
{
  public class CProvMsgListItem
  {
    public enum Item
    {
      EntryNo,
      Message,
    }

    private string[] items;

    public CProvMsgListItem(string[] items)
    {
      this.items = items;
    }

    public bool Get(Item item, out string output)
    {
      bool fReturn = false;

      output = null;
      if (items == null) {
        DBG.MSG("CProvMsgListItem.Get - items is null.\n");
        goto END;
      }

      if (items.Length <= (int)item) {
        DBG.MSG("CProvMsgListItem.Get - item({0}) not found.\n", item.ToString());
        goto END;
      }

      output = items[(int)item];
      fReturn = true;

    END:;
      return fReturn;
    }

    /// <summary>
    /// Returns false with output 0 when the row is null or too short, or when the field is not an
    /// integer. Without the return value a stored 0 cannot be told apart from a failure.
    /// </summary>
    public bool Get(Item item, out int output)
    {
      bool fReturn = false;

      output = 0;
      if (items == null) {
        DBG.MSG("CProvMsgListItem.Get - items is null.\n");
        goto END;
      }

      if (items.Length <= (int)item) {
        DBG.MSG("CProvMsgListItem.Get - item({0}) not found.\n", item.ToString());
        goto END;
      }

      fReturn = int.TryParse(items[(int)item], out output);

    END:;
      return fReturn;
    }
  }
}
