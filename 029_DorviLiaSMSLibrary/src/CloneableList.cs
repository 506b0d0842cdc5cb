using System.Collections.Generic;
using System;

namespace DorviLia.SMS.Library;

public class CloneableList<T> : List<T>, ICloneable where T : ICloneable
{
    /// <summary>
    /// Each element is cloned, and a null element throws. The result is a plain List&lt;T&gt;, not
    /// a CloneableList&lt;T&gt;.
    /// </summary>
    public Object Clone()
    {
        //create a clone list
        var clone = new List<T>();

        //clone the elements T is an object that implements ICloneable
        this.ForEach(item => { clone.Add((T)item.Clone()); });

        return clone;
    }
}
