/*
 * Applies a new value through the setter at construction and restores the captured original value
 * on Dispose, so a using block changes a value only for its scope.
 */
using System;

namespace LightboxCoreImpl
{
    public class ScopedSetter<T> : IDisposable
    {
        private T _originalValue;
        private Action<T> _setter;
        public ScopedSetter(Func<T> getter, Action<T> setter, T newValue)
        {
            _originalValue = getter();
            setter(newValue);
            _setter = setter;
        }

        /// <summary>
        /// Takes the value to restore directly instead of reading it through a getter.
        /// </summary>
        public ScopedSetter(T originalValue, Action<T> setter, T newValue)
        {
            _originalValue = originalValue;
            setter(newValue);
            _setter = setter;
        }

        public void Dispose()
        {
            _setter(_originalValue);
        }
    }
}
