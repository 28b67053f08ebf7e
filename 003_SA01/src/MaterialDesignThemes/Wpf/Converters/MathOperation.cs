/*
 * Lists the four arithmetic operations a converter can apply.
 */
namespace MaterialDesignThemes.Wpf.Converters
{
    public enum MathOperation
    {
        Add,
        Subtract,
        Multiply,
        Divide
    }
}
