/*
 * Produces a value on demand through Getter; assigning Value stops further Getter calls.
 */
using System;

namespace JalteNix.GuiTest
{
  public class Lazy<T>
  {
    private bool _hasValue = false;
    private T _value;

    public Func<T> Getter = null;

    public T Value
    {
      get
      {
        if (!_hasValue)
          _value = Getter();

        // With StoreFirst false, each read calls Getter anew until Value is assigned.
        if (StoreFirst)
          _hasValue = true;

        return _value;
      }
      set { _value = value; _hasValue = true; }
    }

    public static implicit operator T(Lazy<T> lazy)
    {
      return lazy.Value;
    }

    public bool StoreFirst = true;
  }
}
