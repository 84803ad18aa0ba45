/*
 * Holds a named value that is either given up front or built lazily. The first read of Value runs
 * the factory once and then discards it. IsValueCreated reports whether no factory is left.
 */
using System;
using System.Collections.Generic;

namespace WpfFramework.Mvvm
{
    internal sealed class PropertyStore<T>
    {
        private Func<T>? valueFactory_;
        private T value_;

        public PropertyStore(string name, T value)
        {
            Name = name;
            value_ = value;
        }

        public PropertyStore(string name, Func<T> valueFactory)
        {
            Name = name;
            valueFactory_ = valueFactory;
        }

        public string Name { get; }


        public T Value
        {
            get
            {
                if (valueFactory_ != null)
                {
                    value_ = valueFactory_();
                    valueFactory_ = null;
                }
                return value_;
            }
        }

        public bool IsValueCreated
        {
            get => valueFactory_ == null;
        }

        /// <summary>
        /// Returns whether the stored value changed. Before creation it replaces the pending
        /// factory without running it and always returns true. Afterwards it compares with
        /// EqualityComparer&lt;T&gt;.Default, so a store holding 5 returns false for 5 and true for
        /// 6.
        /// </summary>
        public bool UpdateValue(T value)
        {
            if (valueFactory_ != null)
            {
                valueFactory_ = null;
                value_ = value;
                return true;
            }
            else
            {
                var changed = !EqualityComparer<T>.Default.Equals(value, value_);

                value_ = value;
                return changed;
            }
        }
    }
}
