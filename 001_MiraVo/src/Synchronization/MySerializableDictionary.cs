using System.Collections.Generic;
using System.Linq;

namespace MiraVo.Synchronization
{
    /// <summary>
    /// A dictionary that XmlSerializer can write: a list of key/value items.
    /// </summary>
    public class MySerializableDictionary<TKey, TValue>
    {
        public class DictItem
        {
            public TKey Key { get; set; }
            public TValue Value { get; set; }
        }

        public List<DictItem> Items { get; set; }

        public MySerializableDictionary()
        {
            Items = new List<DictItem>();
        }

        /// <summary>
        /// A missing key reads as default(TValue); setting one adds or replaces its item.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                var item = Items.FirstOrDefault(x => Equals(x.Key, key));
                return item == null ? default(TValue) : item.Value;
            }
            set
            {
                var item = Items.FirstOrDefault(x => Equals(x.Key, key));
                if (item == null)
                    Items.Add(new DictItem { Key = key, Value = value });
                else
                    item.Value = value;
            }
        }
    }
}
