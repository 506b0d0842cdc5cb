/*
 * Holds one entry of a setup menu: a boxed value, a Dirty flag set when an UpdateValue call
 * changes that value, and a read-only state that can be locked for good at construction. Dirty is
 * never cleared here.
 */
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using System;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup
{
    public class MenuItem
    {
         public readonly int Id;

        public readonly string Title;

        private object CurrentValue;

        public bool Dirty = false;

        public string Grouping;


        // Special ReadOnly handling
        private bool _readonlyLocked = false;
        private bool _ReadOnly = false;
        /// <summary>
        /// Once locked, the getter always returns true and the setter is ignored, so MakeReadWrite
        /// has no effect on a locked item.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                if (_readonlyLocked)
                {
                    return true;
                }
                else
                {
                    return _ReadOnly;
                }
            }
            set
            {
                if (!_readonlyLocked)
                {
                    _ReadOnly = value;
                }
            }
        }

        public MenuItem(int id, string title, Object value, string grouping, bool lockedReadonly = false)
        {
            Id = id;
            Title = title;
            CurrentValue = value;
            Grouping = grouping;
            if (lockedReadonly)
            {
                _readonlyLocked = true;
                ReadOnly = true;
            }
        }

        /// <summary>
        /// Enum and int values compare by number, so setting an equal number leaves Dirty
        /// unchanged; a current value that can't convert to int throws.
        /// </summary>
        public void UpdateValue(BootstrapPersistentData.Role value)
        {
            if (Convert.ToInt32(CurrentValue) != Convert.ToInt32(value))
            {
                CurrentValue = value;
                Dirty = true;
            }
        }

        public void UpdateValue(int value)
        {
            if (Convert.ToInt32(CurrentValue) != value)
            {
                CurrentValue = value;
                Dirty = true;
            }
        }

        public void UpdateValue(string value)
        {
            // Compares text forms, so a current int 5 against "5" counts as equal and the item
            // stays clean.
            if (CurrentValue.ToString() != value)
            {
                CurrentValue = value;
                Dirty = true;
            }
        }

        public void UpdateValue(bool value)
        {
            if (Convert.ToBoolean(CurrentValue) != value)
            {
                CurrentValue = value;
                Dirty = true;
            }
        }

        /// <summary>
        /// != on object compares references, so a new boxed value equal in content still counts as
        /// a change and sets Dirty.
        /// </summary>
        public void UpdateValue(Object value)
        {
            if (CurrentValue != value)
            {
                CurrentValue = value;
                Dirty = true;
            }
        }

        public Object Values_asObject
        {
            get { return CurrentValue; }
        }

        public T GetValue<T>()
        {
            // Unboxing needs the exact stored type; a boxed int read as long, for example, throws
            // InvalidCastException.
            return (T) CurrentValue;
        }

        public void MakeReadOnly()
        {
            ReadOnly = true;
        }

        public void MakeReadWrite()
        {
            ReadOnly = false;
        }

        public bool IsReadOnly()
        {
            return ReadOnly;
        }

        public override string ToString()
        {
            if (ReadOnly)
            {
                // Read-only items show [R] in place of the id; a writable item with id 3, title
                // Port and value 5432 prints "[3] Port = 5432".
                return "[R] " + Title + " = " + CurrentValue.ToString();
            }
            else
            {
                return $"[{Id}] {Title} = {CurrentValue.ToString()}";
            }
        }

    }
}
