// Stand-in for ScintillaNET's Margin, MarginCollection and MarginType: the margin settings only;
// the TextBox under the stand-in draws no margins.
namespace ScintillaNET
{
    public enum MarginType
    {
        Symbol = 0,
        Number = 1
    }

    public class Margin
    {
        public MarginType Type { get; set; }
        public int Width { get; set; }
    }

    public class MarginCollection
    {
        private readonly Margin[] margins =
        {
            new Margin { Type = MarginType.Number }, new Margin { Width = 16 }, new Margin(), new Margin(), new Margin()
        };

        public Margin this[int index] => margins[index];
    }
}
