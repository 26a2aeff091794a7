/*
 * Helpers that turn rows read as name-to-value dictionaries into typed objects and unwrap DBNull
 * values.
 */
using System;
using System.Collections.Generic;

namespace Styx.Data
{
  public class ObjectTransformation
  {
    public static List<T> FillCollection<T>(List<Dictionary<string, object>> data)
      where T : IObjectTransformation, new()
    {
      List<T> col = new List<T>();

      foreach (Dictionary<string, object> dataRow in data)
      {
        T toFill = new T();
        IObjectTransformation o = ((IObjectTransformation)toFill);
        // Each row is wrapped in a one-element list because ObjectFrom takes a list of rows.
        List<Dictionary<string, object>> tmp = new List<Dictionary<string, object>>();
        tmp.Add(dataRow);

        o.ObjectFrom(tmp);

        col.Add((T)o);
      }

      return col;
    }
  }

  public class TypeTransformation
  {
    /// <summary>
    /// DBNull becomes null; any other value is converted, e.g. an int 5 with type long gives 5L,
    /// and a missing field throws KeyNotFoundException.
    /// </summary>
    public static object ChecksDbNull(Dictionary<string, object> dataRow, string field, Type type)
    {
      object retVal = null;

      if (!Convert.IsDBNull(dataRow[field]))
      {
        retVal = dataRow[field];
      }

      // A stored null passes the DBNull check and stays null, so ChangeType is never called with
      // it.
      if (retVal != null)
        retVal = Convert.ChangeType(retVal, type);

      return retVal;
    }

    public static object ChecksDbNull(Dictionary<string, object> dataRow, string field)
    {
      object retVal = null;

      if (!Convert.IsDBNull(dataRow[field]))
      {
        retVal = dataRow[field];
      }

      return retVal;
    }
  }
}
