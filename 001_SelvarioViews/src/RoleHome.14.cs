namespace Selvario.Views;

using Selvario.Core;

public sealed partial class RoleHome : View
{
    // The burndown's figures, as Burndown works them out, and the mapping Draw and DrawHover place them by.
    sealed partial class BurndownPlot
    {
        public ActiveSprint sprint;
        public int n, today, now, total, yMax;
        public List<(int Day, int Remaining)> actual;
        public Dictionary<int, int> byDay;
        public List<int> xs;

        internal double Ideal(int day) => IdealAt(total, n, day);

        internal (double X, double Y) ToCanvas(double w, double h, double day, double v) => ChartPoint(n, yMax, w, h, day, v);
    }
}
