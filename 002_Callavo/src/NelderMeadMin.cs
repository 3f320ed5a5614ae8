using System;

namespace Callavo
{
    /// <summary>
    /// Nelder–Mead simplex minimisation with the interface of the classic nelmin routine
    /// (Applied Statistics algorithm 47).
    /// </summary>
    public static class NelderMeadMin
    {
        /// <summary>
        /// Minimises fn over n variables from start, with a first simplex of edges step. Every
        /// konvge iterations the simplex is tested: when the variance of its function values is at
        /// most reqmin it has converged. The best vertex is then probed a little (a thousandth of
        /// step) either way along each axis; if a probe is lower the search restarts there with a
        /// small simplex (numres counts the restarts). xmin and ynewlo receive the minimum, icount
        /// the function evaluations. ifault is 0 on success, 1 for invalid arguments and 2 when
        /// more than kcount evaluations were needed.
        /// </summary>
        public static void nelmin(Func<double[], double> fn, int n, double[] start, double[] xmin, out double ynewlo, double reqmin, double[] step, int konvge, int kcount, out int icount, out int numres, out int ifault)
        {
            icount = 0;
            numres = 0;
            ynewlo = double.NaN;
            if (reqmin <= 0.0 || n < 1 || konvge < 1)
            {
                ifault = 1;
                return;
            }
            ifault = 0;

            const double reflect = 1.0, expand = 2.0, contract = 0.5, probe = 0.001;
            int evaluations = 0;
            double Eval(double[] x)
            {
                evaluations++;
                return fn(x);
            }

            var simplex = new double[n + 1][];
            var y = new double[n + 1];
            var origin = (double[])start.Clone();
            double scale = 1.0;
            int best = 0;
            while (true)
            {
                // Vertex n is the origin; vertex j is moved along axis j.
                for (int j = 0; j <= n; j++)
                {
                    simplex[j] = (double[])origin.Clone();
                    if (j < n)
                        simplex[j][j] += step[j] * scale;
                    y[j] = Eval(simplex[j]);
                }

                int untilTest = konvge;
                while (true)
                {
                    best = 0;
                    int worst = 0;
                    for (int j = 1; j <= n; j++)
                    {
                        if (y[j] < y[best]) best = j;
                        if (y[j] > y[worst]) worst = j;
                    }
                    if (evaluations > kcount)
                        break;

                    // Centroid of the face opposite the worst vertex.
                    var centre = new double[n];
                    for (int j = 0; j <= n; j++)
                        if (j != worst)
                            for (int i = 0; i < n; i++)
                                centre[i] += simplex[j][i] / n;

                    double[] Toward(double[] target, double factor)
                    {
                        var x = new double[n];
                        for (int i = 0; i < n; i++)
                            x[i] = centre[i] + factor * (target[i] - centre[i]);
                        return x;
                    }

                    double[] reflected = Toward(simplex[worst], -reflect);
                    double yReflected = Eval(reflected);
                    if (yReflected < y[best])
                    {
                        double[] expanded = Toward(reflected, expand);
                        double yExpanded = Eval(expanded);
                        if (yExpanded < yReflected)
                            Replace(simplex, y, worst, expanded, yExpanded);
                        else
                            Replace(simplex, y, worst, reflected, yReflected);
                    }
                    else
                    {
                        // Vertices worse than the reflected point.
                        int worse = 0;
                        for (int j = 0; j <= n; j++)
                            if (yReflected < y[j]) worse++;

                        if (worse > 1)
                        {
                            // Better than at least two vertices: keep the reflection.
                            Replace(simplex, y, worst, reflected, yReflected);
                        }
                        else if (worse == 1)
                        {
                            // Better only than the worst: contract on the reflected side.
                            double[] contracted = Toward(reflected, contract);
                            double yContracted = Eval(contracted);
                            if (yContracted <= yReflected)
                                Replace(simplex, y, worst, contracted, yContracted);
                            else
                                Replace(simplex, y, worst, reflected, yReflected);
                        }
                        else
                        {
                            // No better than the worst: contract inside, or shrink towards the best.
                            double[] contracted = Toward(simplex[worst], contract);
                            double yContracted = Eval(contracted);
                            if (yContracted < y[worst])
                            {
                                Replace(simplex, y, worst, contracted, yContracted);
                            }
                            else
                            {
                                for (int j = 0; j <= n; j++)
                                {
                                    if (j == best) continue;
                                    for (int i = 0; i < n; i++)
                                        simplex[j][i] = 0.5 * (simplex[j][i] + simplex[best][i]);
                                    y[j] = Eval(simplex[j]);
                                }
                            }
                        }
                    }

                    if (--untilTest == 0)
                    {
                        untilTest = konvge;
                        double mean = 0.0, variance = 0.0;
                        for (int j = 0; j <= n; j++) mean += y[j] / (n + 1);
                        for (int j = 0; j <= n; j++) variance += (y[j] - mean) * (y[j] - mean) / n;
                        if (variance <= reqmin)
                            break;
                    }
                }

                for (int j = 1; j <= n; j++)
                    if (y[j] < y[best]) best = j;
                Array.Copy(simplex[best], xmin, n);
                ynewlo = y[best];
                icount = evaluations;
                if (evaluations > kcount)
                {
                    ifault = 2;
                    return;
                }

                // Probe around the minimum; a lower value means the simplex collapsed too early.
                bool restart = false;
                for (int i = 0; i < n && !restart; i++)
                {
                    double delta = step[i] * probe;
                    double keep = xmin[i];
                    xmin[i] = keep + delta;
                    restart = Eval(xmin) < ynewlo;
                    if (!restart)
                    {
                        xmin[i] = keep - delta;
                        restart = Eval(xmin) < ynewlo;
                    }
                    xmin[i] = keep;
                }
                icount = evaluations;
                if (!restart)
                    return;

                origin = (double[])xmin.Clone();
                scale = probe;
                numres++;
            }
        }

        private static void Replace(double[][] simplex, double[] y, int index, double[] x, double fx)
        {
            simplex[index] = x;
            y[index] = fx;
        }
    }
}
