/*
 * Implements a second-order IIR filter that is set up in one of two configurations. InitPreFilter
 * and InitRLBFilter each reset the state and load coefficients: fixed tables at 48000 Hz and
 * values computed from the sample rate otherwise. SetCoefficients folds the numerator into two
 * precomputed terms, and Calculate then filters one sample at a time from two stored state values.
 * Until one of the Init methods runs, all coefficients are zero and Calculate returns 0.
 */
using System;
namespace Volt.Components
{
    public class ITU1770Filter
    {
        // Pre filter coeffocients
        private double[] _a = new double[3];
        private double[] _b = new double[3];
        // Pre calulate coefficients for the filter calculation
        private double[] _precalc = new double[2];
        // Memory values
        private double[] _m = new double[2];

        private const double PRE_COEF_A0 = 1;
        private const double PRE_COEF_A1 = -1.69065929318241;
        private const double PRE_COEF_A2 = 0.73248077421585;
        private const double PRE_COEF_B0 = 1.53512485958697;
        private const double PRE_COEF_B1 = -2.69169618940638;
        private const double PRE_COEF_B2 = 1.19839281085285;

        private const double RLB_COEFF_A0 = 1;
        private const double RLB_COEFF_A1 = -1.99004745483398;
        private const double RLB_COEFF_A2 = 0.99007225036621;
        private const double RLB_COEFF_B0 = 1.0;
        private const double RLB_COEFF_B1 = -2.0;
        private const double RLB_COEFF_B2 = 1.0;

        /// <summary>
        /// Zeroing both state values makes a reconfigured filter start from silence instead of
        /// carrying old samples.
        /// </summary>
        public void Init()
        {
            _a[0] = 0;
            _a[1] = 0;
            _a[2] = 0;
            _b[0] = 0;
            _b[1] = 0;
            _b[2] = 0;
            _precalc[0] = 0;
            _precalc[1] = 0;
            _m[0] = 0;
            _m[1] = 0;
        }
        public void InitPreFilter(int sampleRate)
        {
            Init();
            double[] filterA = new double[3];
            double[] filterB = new double[3];
            // Only exactly 48000 uses the table; any other rate, 44100 included, takes the
            // computed branch.
            if (sampleRate == 48000)
            {
                filterA[0] = PRE_COEF_A0;
                filterA[1] = PRE_COEF_A1;
                filterA[2] = PRE_COEF_A2;
                filterB[0] = PRE_COEF_B0;
                filterB[1] = PRE_COEF_B1;
                filterB[2] = PRE_COEF_B2;
            }
            else
            {
                int G = 4;
                ushort f0 = 1682;
                uint sr = (uint)sampleRate;
                // K is the bilinear-transform prewarp tan(pi*f0/sr). A zero sampleRate makes it
                // tan(infinity), which is NaN.
                double K = Math.Tan(Math.PI * f0 / sr);
                // With G = 4, Vh is about 1.585, and its square root, used in the B terms, is
                // about 1.259.
                double Vh = Math.Pow(10.0, G / 20.0);
                double Q = 0.707189761905293;
                double a0 = 1 / Q;
                double pow_k = Math.Pow(K, 2);
                // Every coefficient is divided by a0_ so that filterA[0] is 1, which Calculate
                // assumes.
                double a0_ = 1.0 + a0 * K + pow_k;
                filterA[0] = 1.0;
                filterA[1] = 2.0 * (pow_k - 1.0) / a0_;
                filterA[2] = (1.0 - a0 * K + pow_k) / a0_;
                filterB[0] = (Vh + K * a0 * Math.Pow(Vh, 0.5) + pow_k) / a0_;
                filterB[1] = 2.0 * (pow_k - Vh) / a0_;
                filterB[2] = (Vh - K * a0 * Math.Pow(Vh, 0.5) + pow_k) / a0_;
            }
            SetCoefficients(filterA, filterB);
        }
        public void InitRLBFilter(int sampleRate)
        {
            Init();
            double[] filterA = new double[3];
            double[] filterB = new double[3];
            if (sampleRate == 48000)
            {
                filterA[0] = RLB_COEFF_A0;
                filterA[1] = RLB_COEFF_A1;
                filterA[2] = RLB_COEFF_A2;
                filterB[0] = RLB_COEFF_B0;
                filterB[1] = RLB_COEFF_B1;
                filterB[2] = RLB_COEFF_B2;
            }
            else
            {
                ushort f0 = 54;
                uint sr = (uint)sampleRate;
                // This uses the same transform with Q = sqrt 2. At 44100 Hz K is about 0.00385, so
                // a0_ is about 1.0055 and filterB is about [0.9946, -1.989, 0.9946].
                double K = Math.Tan(Math.PI * f0 / sr);
                double pow_k = Math.Pow(K, 2);
                double Q = Math.Pow(2, 0.5);
                double a0_ = 1.0 + Q * K + pow_k;
                filterA[0] = 1.0;
                filterA[1] = 2.0 * (pow_k - 1.0) / a0_;
                filterA[2] = (1.0 - Q * K + pow_k) / a0_;
                filterB[0] = 1.0 / a0_;
                filterB[1] = -2.0 / a0_;
                filterB[2] = 1.0 / a0_;
            }
            SetCoefficients(filterA, filterB);
        }

        /// <summary>
        /// Precomputes b1 - b0*a1 and b2 - b0*a2 so that Calculate can get the output directly from
        /// the input and the two state values.
        /// </summary>
        private void SetCoefficients(double[] valA, double[] valB)
        {
            _a[0] = valA[0];
            _a[1] = valA[1];
            _a[2] = valA[2];
            _b[0] = valB[0];
            _b[1] = valB[1];
            _b[2] = valB[2];
            _precalc[0] = valB[1] - valB[0] * valA[1];
            _precalc[1] = valB[2] - valB[0] * valA[2];
        }
        /// <summary>
        /// Direct-form II biquad: the state holds w[n-1] and w[n-2], where w[n] = x - a1*w[n-1] -
        /// a2*w[n-2] and y = b0*w[n] + b1*w[n-1] + b2*w[n-2]. Substituting w[n] gives the first
        /// line. _m[1] must take the old _m[0] before _m[0] is overwritten.
        /// </summary>
        public double Calculate(double x)
        {
            double y = (_b[0] * x + _precalc[0] * _m[0] + _precalc[1] * _m[1]);
            double x_m1 = x - _a[1] * _m[0] - _a[2] * _m[1];
            _m[1] = _m[0];
            _m[0] = x_m1;
            return y;
        }
    }
}
