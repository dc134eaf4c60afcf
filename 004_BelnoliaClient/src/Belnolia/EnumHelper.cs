namespace Belnolia
{
    /// <summary>
    /// One entry of a choice list: an enum value with the text shown for it.
    /// </summary>
    public class EnumHelper<T>
    {
        public EnumHelper(T value, string text)
        {
            Value = value;
            Text = text;
        }

        public T Value { get; private set; }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
