/*
 * Attaches a value to the section: SafeResource reads and writes it through Execute, so both take
 * the slot, while Resource and the implicit conversions bypass it.
 */
using System;

namespace ValviTra.Control
{
    [Obsolete]
    public class CriticalSection<T> : CriticalSection
    {
        public T Resource { get; set; } 
        public static implicit operator CriticalSection<T>(T value)
        {
            return new CriticalSection<T>() { Resource = value };
        }
        public static implicit operator T(CriticalSection<T> criticalSection)
        {
            return criticalSection.Resource;
        }
        public T SafeResource { get => this.Execute(() => { return Resource; }); set => this.Execute(() => { Resource = value; return value; }); }
    }
}
