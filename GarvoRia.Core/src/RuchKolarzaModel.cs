using System;

namespace GarvoRia.Core
{
    /// <summary>Ruch postaci: wygładzanie, przechył, oddech, głowa, wysiłek.</summary>
    public static class RuchKolarzaModel
    {
        /// <summary>Krok filtru 1. rzędu do celu (alfa = 1 − e^(−dt/τ)).</summary>
        public static double Krok(double cur, double target, double dt, double tau)
            => dt <= 0 ? cur : cur + (target - cur) * (1 - Math.Exp(-dt / Math.Max(0.01, tau)));

        /// <summary>Przechył z tempa skrętu [deg/s] × prędkość × wzmocnienie, do ±max (znak jak RiderController).</summary>
        public static double PrzechylCel(double turnDegS, double v, double gain, double max)
            => Clamp(-turnDegS * v * gain, Math.Abs(max));

        /// <summary>Wygładzenie z inną stałą w górę i w dół.</summary>
        public static double Wygladz(double cur, double target, double dt, double tauUp, double tauDown)
            => Krok(cur, target, dt, target > cur ? tauUp : tauDown);

        public static double OddechNaMin(double effort01, double min, double max)
            => min + (max - min) * Math.Min(1, Math.Max(0, effort01));

        /// <summary>Fala oddechu 0..1 z fazy 0..1 (0 = wydech).</summary>
        public static double Oddech(double phase01) => 0.5 - 0.5 * Math.Cos(2 * Math.PI * phase01);

        public static double GlowaCel(double headingAheadDeg, double gain, double max)
            => Clamp(headingAheadDeg * gain, Math.Abs(max));

        /// <summary>Moc względem FTP, 0..1; FTP poniżej 50 W (nieznane) liczy się jako 200 W.</summary>
        public static double Wysilek01(double powerW, double ftpW)
        {
            if (!(powerW > 0)) return 0;
            return Math.Min(1, powerW / (ftpW >= 50 ? ftpW : 200));
        }

        private static double Clamp(double v, double m) => v < -m ? -m : (v > m ? m : v);
    }
}
