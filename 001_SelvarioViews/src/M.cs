/*
 * Holds shared layout sizes for bars, rows, gutters, indents and the status strip.
 */
namespace Selvario.Views;

public static class M
{
    public const double TopBar = 48, Bar = 40, Row = 28, Gutter = 16, Indent = 14, Status = 28;
}
