/*
 * Lazily fetches one related T. On the first read of Value it takes the key from the Mother
 * object's property (MotherProperty, or Id when unset), queries for T rows whose FieldName column
 * equals that key, and keeps the first match.
 */
using System;
using System.Collections.Generic;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    public class EntityRef<T> : ILoadData 
    {
        private T _value;

        private bool _loaded;

        private string _fieldName;

        private object _mother;

        private string _motherProperty;

        public T Value
        {
            get
            {
                // Loads only once: _loaded is set even when no row matches, so a missing reference
                // does not query again. Assigning Value leaves _loaded untouched.
                if (_value == null && !_loaded)
                {
                    LoadData();
                }
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        private object GetInitKey()
        {
            // Without a Mother there is no key, and LoadData only marks the reference as loaded.
            if (this.Mother == null)
                return null;

            string motherProp = string.IsNullOrEmpty(MotherProperty) ? "Id" : MotherProperty;
            System.Reflection.PropertyInfo lkPro = Mother.GetType().GetProperty(motherProp);
            if (lkPro == null)
            {
                // A named property that Mother's type lacks is an error rather than a null key.
                throw new ApplicationException("Mother Property is not find out!");
            }
            return lkPro.GetValue(Mother, null);
        }

        public void LoadData()
        {
            object key = GetInitKey();
            if (key != null)
            {
                // Single quotes in the key are doubled, so the key it's becomes FieldName='it''s'.
                // FieldName itself is inserted as given.
                List<T> ts = Entity<T>.GetByCondition(string.Format("{0}='{1}'", FieldName, key.ToString().Replace("'", "''")));
                if (ts.Count > 0)
                {
                    _value = ts[0];
                }
            }
            _loaded = true;
        }

        public string FieldName
        {
            get
            {
                return _fieldName;
            }
            set
            {
                _fieldName = value;
            }
        }

        public object Mother
        {
            get
            {
                return _mother;
            }
            set
            {
                _mother = value;
            }
        }

        public string MotherProperty
        {
            get
            {
                return _motherProperty;
            }
            set
            {
                _motherProperty = value;
            }
        }
    }
}
