using System;

namespace FensaZo.Common
{
    /// <summary>
    /// Begin and End are stored as given; nothing checks that Begin is not after End.
    /// </summary>
    public class Range<T> where T : System.IComparable<T>
    {
        public T Begin { get; private set; }
        public T End { get; private set; }

        public Range(T begin, T end)
        {
            this.Begin = begin;
            this.End = end;
        }
    }
}
