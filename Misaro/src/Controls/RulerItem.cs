/*
 * Pairs a text label with a numeric offset.
 */
namespace Misaro.Controls
{
    public class RulerItem
    {
        public double Offset { get; set; }

        public string Text { get; set; }
    }
}
