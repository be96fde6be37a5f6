using System.Globalization;

namespace Obremex.Core;

public static class Clock
{
    /// <summary>Local time in the one shape every stored time uses, so times compare as text.</summary>
    public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
