using System.Windows;
using System.Windows.Controls;

namespace FENVETIA.Core.DataPlotter
{
    /// <summary>
    /// Logarithmic needs x &gt; 0, since ln is undefined for zero and negatives.
    /// </summary>
    public enum FitModel
    {
        Polynomial,    // y = a0 + a1·x + a2·x² + …
        Exponential,   // y = a·e^(b·x)
        Logarithmic,   // y = a + b·ln(x)
        Power          // y = a·x^b
    }
}
