/*
 * Keeps a registry of audio filter types, builds them by name or description, and defines filters
 * whose transfer functions are second-order sections (biquads). The static constructor scans every
 * loaded assembly for concrete IFilter types with a FilterAttribute and stores each under its
 * simple type name. The lookup methods read that registry, and DigiFunctionDescription.Get builds
 * instances through their (FilterParam, long) constructor. Single-section filters derive from
 * BaseDigiFilter and override CalcBiquads (decimal coefficients) and FastCalc (double coefficients
 * normalized so a0 is 1). The cascaded filters implement IFilter directly and wrap one or more
 * single-section filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Numerics;
using DecimalMath;

namespace SOLRIZO.Tools.Filters
{
	public static class DigiBiquadFilters
	{
		/// <summary>
		/// Keyed by simple type name, so two scanned types with the same name make Dictionary.Add
		/// throw during type initialization.
		/// </summary>
		public static Dictionary<string, DigiFunctionDescription> Filters = new Dictionary<string, DigiFunctionDescription>();
		/// <summary>
		/// Runs once, before the first use of any static member, so the registry holds only types
		/// from assemblies already loaded at that moment.
		/// </summary>
		static DigiBiquadFilters()
		{
			///populate dictionary with the attributed filter types of all loaded assemblies
			var types = from x in AppDomain.CurrentDomain.GetAssemblies().SelectMany(x => x.GetTypes())
						where typeof(IFilter).IsAssignableFrom(x) &&
						!x.IsInterface && !x.IsAbstract
						select x;
			// Passing true to GetCustomAttributes also picks up a FilterAttribute inherited from a
			// base class; types without one get null and are dropped by the next query.
			var Atts = from x in types
					   select new
					   {
						   typ = x,
						   attr = x.GetCustomAttributes(typeof(FilterAttribute), true).FirstOrDefault(),
					   };
			var buil = from x in Atts
					   where x.attr != null
					   select Do(x.typ, x.attr);

			// The LINQ queries are deferred, so this ToList is what actually runs Do for each
			// type; without it the registry would stay empty.
			buil.ToList();
		}

		/// <summary>
		/// Returns the attribute of the first registered filter that can be matched and has the
		/// given class, or null if none qualifies; when several qualify, the choice follows
		/// dictionary enumeration order.
		/// </summary>
		public static FilterAttribute FilterMatchInfo(FilterClass fClass)
		{
			return (from a in Filters where a.Value.inMatch && a.Value.Attributes.Class == fClass select a.Value.Attributes).FirstOrDefault();
		}

		/// <summary>
		/// Looks up the type-name key first and then falls back to a description search, so a
		/// caller may pass either; returns null if neither finds anything.
		/// </summary>
		public static FilterAttribute FilterInfo(string FilterName)
		{
			if (Filters.ContainsKey(FilterName))
			{
				return Filters[FilterName].Attributes;
			}

			var ret = (from a in Filters where a.Value.Description == FilterName select a.Value).FirstOrDefault();
			if(ret != null)
			{
				return ret.Attributes;
			}
				
			return null;
		}

		/// <summary>
		/// First throws InvalidOperationException when no registered filter has this description.
		/// </summary>
		public static IFilter GetFilterByDesc(string FilterDesc, FilterParam param, long fs)
		{
			return (from a in Filters where a.Value.Description == FilterDesc select a).First().Value.Get(param, fs);
		}

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException for an unregistered name.
		/// </summary>
		public static IFilter GetFilter(string FilterName, FilterParam param, long fs)
		{
			return Filters[FilterName].Get(param, fs);
		}

		/// <summary>
		/// One registry entry: the type to instantiate plus its attribute instance, which this
		/// entry shares with the registry.
		/// </summary>
		public class DigiFunctionDescription
		{
			public string Name;
			public FilterAttribute Attributes;
			public Type FuncType;

			/// <summary>
			/// The setter writes into the shared attribute object, so the new description is seen
			/// by every later lookup through FilterInfo or GetFilterByDesc.
			/// </summary>
			public string Description { get { return Attributes.Description; } set { Attributes.Description = value; } }
			public bool inMatch { get { return Attributes.CanMatch; } }
			/// <summary>
			/// True for any description other than null or empty.
			/// </summary>
			public bool inUI { get { return Attributes.Description != "" && Attributes.Description != null; } }

			/// <summary>
			/// Needs a public constructor taking (FilterParam, long) on FuncType; a type without
			/// one fails here at call time, not during registration.
			/// </summary>
			public IFilter Get(FilterParam param, long fs)
			{
				return (IFilter)Activator.CreateInstance(FuncType, new object[] { param, fs });
			}
		}

		/// <summary>
		/// Copies the type name into the attribute and adds the entry; the int result only lets the
		/// call sit inside a LINQ select.
		/// </summary>
		static int Do(Type typ, object attr)
		{
			var a = (FilterAttribute)attr;
			a.Name = typ.Name;

			Filters.Add(typ.Name, new DigiFunctionDescription()
			{
				Name = typ.Name,
				Attributes = a,
				FuncType = typ
			});

			return 0;
		}

		/// <summary>
		/// Each getter builds a new GainFunction at 96000 Hz, so callers never share state; F and Q
		/// are set but GainFunction ignores them.
		/// </summary>
		public static class Default
		{
			public static IFilter Null
			{
				get
				{
					// -10000 dB gives 10^(-500) in Math.Pow, which underflows to 0 in double, so
					// b0 becomes 0 and the output is silent.
					return new GainFunction(
					new FilterParam()
					{
						dB = -10000,
						F = 100,
						Q = 0.7,
					}, 96000);
				}
			}
			public static IFilter One
			{
				get
				{
					// 0 dB gives b0 = 10^0 = 1, a unity pass.
					return new GainFunction(
					new FilterParam()
					{
						dB = 0,
						F = 100,
						Q = 0.7,
					}, 96000);
				}
			}
		}

		#region "Single Biquad Filters"

		/// <summary>
		/// Only b0 is nonzero and equals -1, so each output sample is the negated input sample.
		/// </summary>
		[Filter("Reverse Polarity", FilterClass.Invert, true)]
		public class InvertFunction : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.Invert; } }

			public override void CalcBiquads()
			{
				Biquad.b0 = -1;
				Biquad.b1 = 0;
				Biquad.b2 = 0;
				Biquad.a0 = 1;
				Biquad.a1 = 0;
				Biquad.a2 = 0;
				base.CalcBiquads();
			}

			public InvertFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			/// <summary>
			/// The coefficients are fixed, so all four arguments are ignored.
			/// </summary>
			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();
				ret.b0 = -1;
				ret.b1 = 0;
				ret.b2 = 0;
				ret.a0 = 1;
				ret.a1 = 0;
				ret.a2 = 0;
				return ret;
			}
		}


		/// <summary>
		/// All numerator coefficients are zero with a0 = 1, so the output is always zero whatever
		/// the input.
		/// </summary>
		[Filter("Mute", FilterClass.Mute)]
		public class MuteFunction : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.Mute; } }

			public override void CalcBiquads()
			{
				Biquad.b0 = 0;
				Biquad.b1 = 0;
				Biquad.b2 = 0;
				Biquad.a0 = 1;
				Biquad.a1 = 0;
				Biquad.a2 = 0;
				base.CalcBiquads();
			}

			public MuteFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();
				ret.b0 = 0;
				ret.b1 = 0;
				ret.b2 = 0;
				ret.a0 = 1;
				ret.a1 = 0;
				ret.a2 = 0;
				return ret;
			}
		}

		/// <summary>
		/// A pure scalar: b0 = 10^(dB/20) and no feedback or delay terms.
		/// </summary>
		[Filter("Attenuation", FilterClass.Gain, true)]
		public class GainFunction : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.Gain; } }


			public override void CalcBiquads()
			{
				// Example: dB = -6 gives b0 ≈ 0.501, and +20 gives 10. The cast to decimal throws
				// OverflowException once dB exceeds about 578.
				Biquad.b0 = 1* (decimal)Math.Pow(10, _parameters.dB / 20);
				Biquad.b1 = 0;
				Biquad.b2 = 0;
				Biquad.a0 = 1;
				Biquad.a1 = 0;
				Biquad.a2 = 0;
				base.CalcBiquads();
			}

			public GainFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();
				// Same gain in double, where no overflow check applies.
				ret.b0 = Math.Pow(10, dB / 20);
				ret.b1 = 0;
				ret.b2 = 0;
				ret.a0 = 1;
				ret.a1 = 0;
				ret.a2 = 0;
				return ret;
			}
		}

        /// <summary>
        /// Has no Filter attribute, so the static scan does not register it and Activator-based
        /// creation never reaches it.
        /// </summary>
        public class GenericBiquadFunction : BaseDigiFilter
        {
            public override FilterClass Class { get { return FilterClass.Biquad; } }

            /// <summary>
            /// Adds no formula of its own, so the coefficients copied in by the constructor are
            /// kept unchanged.
            /// </summary>
            public override void CalcBiquads()
            {
                base.CalcBiquads();
            }

            /// <summary>
            /// Fs and the coefficients are copied as given, then Set normalizes them by a0 and
            /// prepares them for ProcessSample; Parameters stays empty.
            /// </summary>
            public GenericBiquadFunction(FilterBiquad biquad, long fs)
            {
                Fs = fs;
                Biquad.b0 = biquad.b0;
                Biquad.b1 = biquad.b1;
                Biquad.b2 = biquad.b2;
                Biquad.a0 = biquad.a0;
                Biquad.a1 = biquad.a1;
                Biquad.a2 = biquad.a2;
                Set(Parameters, fs);
            }
        }

        #endregion "Single Biquad Filters"

        #region "Two Biquad Filters"

        /// <summary>
        /// Band-pass whose response at F is exactly 1: at w0 the numerator and denominator both
        /// reduce to terms in 2·alpha.
        /// </summary>
        [Filter("Band-Pass", FilterClass.PEQ, false)]
		public class BandPassFunction : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.PEQ; } }
			public override double DefaultQ { get { return 0.7; } }

			public override void CalcBiquads()
			{
				// w0 = 2πF/Fs in decimal. Example: F = 1000, Fs = 48000 gives w0 ≈ 0.1309; with Q
				// = 0.7, alpha ≈ 0.1305 / 1.4 ≈ 0.0932.
				decimal w0 = 2 * 3.14159265358979323846264338327950288419716939937510m * (decimal)_parameters.F / Fs;
				decimal alpha = DecimalEx.Sin(w0) / (2 * (decimal)_parameters.Q);
				Biquad.b0 = alpha;
				Biquad.b1 = 0;
				Biquad.b2 = -alpha;
				Biquad.a0 = 1 + alpha;
				Biquad.a1 = -2 * DecimalEx.Cos(w0);
				Biquad.a2 = 1 - alpha;
				base.CalcBiquads();
			}

			public BandPassFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			/// <summary>
			/// Uses the w0 supplied by the caller rather than deriving it from F, and divides every
			/// coefficient by 1 + alpha so the returned a0 is 1.
			/// </summary>
			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();

				var alpha = Math.Sin(w0) / (2 * Q);
				var c = Math.Cos(w0);

				var a0 = 1 + alpha;

				ret.b0 = alpha / a0;
				ret.b1 = 0;
				ret.b2 = -alpha / a0;
				ret.a0 = 1;
				ret.a1 = -2 * c / a0;
				ret.a2 = (1 - alpha) / a0;

				return ret;
			}
		}

		/// <summary>
		/// Same poles as the plain band-pass, but the numerator scale is fixed instead of following
		/// Q.
		/// </summary>
		[Filter("Band-Pass Steep", FilterClass.PEQ, false)]
		public class BandPassSteepFunction : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.PEQ; } }
			public override double DefaultQ { get { return 0.7; } }

			public override void CalcBiquads()
			{
				decimal w0 = 2 * 3.14159265358979323846264338327950288419716939937510m * (decimal)_parameters.F / Fs;
				decimal alpha = DecimalEx.Sin(w0) / (2 * (decimal)_parameters.Q);
				// sin(w0)/2 equals Q·alpha, so the gain at F equals Q; with Q = 0.7 the peak is
				// about -3.1 dB.
				Biquad.b0 = DecimalEx.Sin(w0) / 2;
				Biquad.b1 = 0;
				Biquad.b2 = -DecimalEx.Sin(w0) / 2;
				Biquad.a0 = 1 + alpha;
				Biquad.a1 = -2 * DecimalEx.Cos(w0);
				Biquad.a2 = 1 - alpha;
				base.CalcBiquads();
			}

			public BandPassSteepFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();

				var alpha = Math.Sin(w0) / (2 * Q);
				var c = Math.Cos(w0);

				var a0 = 1 + alpha;

				ret.b0 = Math.Sin(w0) / 2 / a0;
				ret.b1 = 0;
				ret.b2 = -Math.Sin(w0) / 2 / a0;
				ret.a0 = 1;
				ret.a1 = -2 * c / a0;
				ret.a2 = (1 - alpha) / a0;

				return ret;
			}
		}

		/// <summary>
		/// Second-order low-pass. The default Q of 0.5 makes the two poles coincide, and cascading
		/// two such sections gives the 24 dB version below.
		/// </summary>
		[Filter("Low-Pass:12dB LR", FilterClass.LowPass, true)]
		public class LowPass12Function : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.LowPass; } }
			public override double DefaultQ { get { return 0.5; } }

			public override void CalcBiquads()
			{
				decimal w0 = 2 * 3.14159265358979323846264338327950288419716939937510m * (decimal)_parameters.F / Fs;
				decimal alpha = DecimalEx.Sin(w0) / (2 * (decimal)_parameters.Q);
				// The numerator sums to 2(1 - cos w0) and the denominator to 2 - 2cos w0, so the
				// gain at DC is exactly 1.
				Biquad.b0 = (1 - DecimalEx.Cos(w0)) / 2;
				Biquad.b1 = 1 - DecimalEx.Cos(w0);
				Biquad.b2 = (1 - DecimalEx.Cos(w0)) / 2;
				Biquad.a0 = 1 + alpha;
				Biquad.a1 = -2 * DecimalEx.Cos(w0);
				Biquad.a2 = 1 - alpha;
				base.CalcBiquads();
			}

			public LowPass12Function(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();

				var alpha = Math.Sin(w0) / (2 * Q);
				var c = Math.Cos(w0);

				var a0 = 1 + alpha;

				ret.b0 = (1 - c) / 2 / a0;
				ret.b1 = (1 - c) / a0;
				ret.b2 = (1 - c) / 2 / a0;
				ret.a0 = 1;
				ret.a1 = -2 * c / a0;
				ret.a2 = (1 - alpha) / a0;

				return ret;
			}
		}

		/// <summary>
		/// Mirror of the low-pass: at Nyquist (z = -1) the numerator and denominator both reduce to
		/// 2(1 + cos w0), so the gain there is 1.
		/// </summary>
		[Filter("High-Pass:12dB LR", FilterClass.HighPass, true)]
		public class HighPass12Function : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.HighPass; } }
			public override double DefaultQ { get { return 0.5; } }

			public override void CalcBiquads()
			{
				decimal w0 = 2 * 3.14159265358979323846264338327950288419716939937510m * (decimal)_parameters.F / Fs;
				decimal alpha = DecimalEx.Sin(w0) / (2 * (decimal)_parameters.Q);
				Biquad.b0 = (1 + DecimalEx.Cos(w0)) / 2;
				Biquad.b1 = -(1 + DecimalEx.Cos(w0));
				Biquad.b2 = (1 + DecimalEx.Cos(w0)) / 2;
				Biquad.a0 = 1 + alpha;
				Biquad.a1 = -2 * DecimalEx.Cos(w0);
				Biquad.a2 = 1 - alpha;
				base.CalcBiquads();
			}

			public HighPass12Function(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();

				var alpha = Math.Sin(w0) / (2 * Q);
				var c = Math.Cos(w0);

				var a0 = 1 + alpha;

				ret.b0 = (1 + c) / 2 / a0;
				ret.b1 = -(1 + c) / a0;
				ret.b2 = (1 + c) / 2 / a0;
				ret.a0 = 1;
				ret.a1 = -2 * c / a0;
				ret.a2 = (1 - alpha) / a0;

				return ret;
			}
		}

		/// <summary>
		/// Peaking section: the numerator scales alpha by A and the denominator divides it by A, so
		/// dB = 0 gives A = 1, equal numerator and denominator, and a flat response.
		/// </summary>
		[Filter("Notch", FilterClass.PEQ, true)]
		public class PEQFunction : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.PEQ; } }

			public override void CalcBiquads()
			{
				decimal w0 = 2 * 3.14159265358979323846264338327950288419716939937510m * (decimal)_parameters.F / Fs;
				decimal alpha = DecimalEx.Sin(w0) / (2 * (decimal)_parameters.Q);
				// A = 10^(dB/40). Example: dB = +6 gives A ≈ 1.413.
				decimal A = DecimalEx.Pow(10, (decimal)_parameters.dB / 40);
				Biquad.b0 = 1 + alpha * A;
				Biquad.b1 = -2 * DecimalEx.Cos(w0);
				Biquad.b2 = 1 - alpha * A;
				Biquad.a0 = 1 + alpha / A;
				Biquad.a1 = -2 * DecimalEx.Cos(w0);
				Biquad.a2 = 1 - alpha / A;
				base.CalcBiquads();
			}

			public PEQFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();

				var alpha = Math.Sin(w0) / (2 * Q);
				var c = Math.Cos(w0);
				var A = Math.Pow(10, dB / 40);

				// The normalizer is the unnormalized a0 from CalcBiquads; it divides all five
				// remaining coefficients.
				var a0 = 1 + alpha / A;

				ret.b0 = (1 + alpha * A) / a0;
				ret.b1 = -2 * c / a0;
				ret.b2 = (1 - alpha * A) / a0;
				ret.a0 = 1f;
				ret.a1 = -2 * c / a0;
				ret.a2 = (1 - alpha / A) / a0;
				return ret;
			}
		}

		/// <summary>
		/// Low shelf with A = 10^(dB/40). At dB = 0, A = 1 and each b equals its matching a, giving
		/// a flat response.
		/// </summary>
		[Filter("Shelf Low", FilterClass.LowShelf, true)]
		public class LowShelfFunction : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.LowShelf; } }

			public override void CalcBiquads()
			{
				decimal w0 = 2 * 3.14159265358979323846264338327950288419716939937510m * (decimal)_parameters.F / Fs;
				decimal alpha = DecimalEx.Sin(w0) / (2 * (decimal)_parameters.Q);
				// The square root of 10^(dB/20) equals 10^(dB/40); the decimal path also calls
				// DecimalEx.Sqrt(A) for the alpha term.
				decimal A = DecimalEx.Sqrt(DecimalEx.Pow(10, (decimal)_parameters.dB / 20));
				Biquad.b0 = A * ((A + 1) - (A - 1) * DecimalEx.Cos(w0) + 2 * DecimalEx.Sqrt(A) * alpha);
				Biquad.b1 = 2 * A * ((A - 1) - (A + 1) * DecimalEx.Cos(w0));
				Biquad.b2 = A * ((A + 1) - (A - 1) * DecimalEx.Cos(w0) - 2 * DecimalEx.Sqrt(A) * alpha);
				Biquad.a0 = (A + 1) + (A - 1) * DecimalEx.Cos(w0) + 2 * DecimalEx.Sqrt(A) * alpha;
				Biquad.a1 = -2 * ((A - 1) + (A + 1) * DecimalEx.Cos(w0));
				Biquad.a2 = (A + 1) + (A - 1) * DecimalEx.Cos(w0) - 2 * DecimalEx.Sqrt(A) * alpha;
				base.CalcBiquads();
			}

			public LowShelfFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();

				var alpha = Math.Sin(w0) / (2 * Q);
				var c = Math.Cos(w0);
				var A = Math.Sqrt(Math.Pow(10, dB / 20));
				// S is the 2·sqrt(A)·alpha term shared by b0, b2, a0 and a2; it is computed once
				// here.
				var S = 2 * Math.Sqrt(A) * alpha;

				var a0 = (A + 1) + (A - 1) * c + S;

				ret.b0 = A * ((A + 1) - (A - 1) * c + S) / a0;
				ret.b1 = 2f * A * ((A - 1) - (A + 1) * c) / a0;
				ret.b2 = A * ((A + 1) - (A - 1) * c - S) / a0;
				ret.a0 = 1f;
				ret.a1 = -2f * ((A - 1) + (A + 1) * c) / a0;
				ret.a2 = ((A + 1) + (A - 1) * c - S) / a0;
				return ret;
			}
		}

		/// <summary>
		/// High shelf: it swaps the sign of the (A - 1)·cos w0 terms and of b1 and a1 relative to
		/// the low shelf. dB = 0 again makes it flat.
		/// </summary>
		[Filter("Shelf High", FilterClass.HighShelf, true)]
		public class HighShelfFunction : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.HighShelf; } }
			public override void CalcBiquads()
			{
				decimal w0 = 2 * 3.14159265358979323846264338327950288419716939937510m * (decimal)_parameters.F / Fs;
				decimal alpha = DecimalEx.Sin(w0) / (2 * (decimal)_parameters.Q);
				decimal A = DecimalEx.Sqrt(DecimalEx.Pow(10, (decimal)_parameters.dB / 20));
				Biquad.b0 = A * ((A + 1) + (A - 1) * DecimalEx.Cos(w0) + 2 * DecimalEx.Sqrt(A) * alpha);
				Biquad.b1 = -2 * A * ((A - 1) + (A + 1) * DecimalEx.Cos(w0));
				Biquad.b2 = A * ((A + 1) + (A - 1) * DecimalEx.Cos(w0) - 2 * DecimalEx.Sqrt(A) * alpha);
				Biquad.a0 = (A + 1) - (A - 1) * DecimalEx.Cos(w0) + 2 * DecimalEx.Sqrt(A) * alpha;
				Biquad.a1 = 2 * ((A - 1) - (A + 1) * DecimalEx.Cos(w0));
				Biquad.a2 = (A + 1) - (A - 1) * DecimalEx.Cos(w0) - 2 * DecimalEx.Sqrt(A) * alpha;
				base.CalcBiquads();
			}
			public HighShelfFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}

			public override FilterBiquadFast FastCalc(double dB, double F, double Q, double w0)
			{
				var ret = new FilterBiquadFast();

				var alpha = Math.Sin(w0) / (2 * Q);
				var c = Math.Cos(w0);
				var A = Math.Sqrt(Math.Pow(10, dB / 20));
				var S = 2 * Math.Sqrt(A) * alpha;

				var a0 = (A + 1) - (A - 1) * c + S;

				ret.b0 = A * ((A + 1) + (A - 1) * c + S) / a0;
				ret.b1 = -2f * A * ((A - 1) + (A + 1) * c) / a0;
				ret.b2 = A * ((A + 1) + (A - 1) * c - S) / a0;
				ret.a0 = 1f;
				ret.a1 = 2f * ((A - 1) - (A + 1) * c) / a0;
				ret.a2 = ((A + 1) - (A - 1) * c - S) / a0;
				return ret;
			}
		}

		/// <summary>
		/// Unity coefficients, so samples pass through unchanged. Class reports PEQ while the
		/// attribute carries FilterClass.Unknown.
		/// </summary>
		[Filter("Pass-Thru", FilterClass.Unknown)]
		public class PassThruFunction : BaseDigiFilter
		{
			public override FilterClass Class { get { return FilterClass.PEQ; } }
			public override void CalcBiquads()
			{
				Biquad.b0 = 1;
				Biquad.b1 = 0;
				Biquad.b2 = 0;
				Biquad.a0 = 1;
				Biquad.a1 = 0;
				Biquad.a2 = 0;
				base.CalcBiquads();
			}

			public PassThruFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}
		}

		#endregion "Two Biquad Filters"

		#region "Four Biquad Filters"


		/// <summary>
		/// A cascade of two identical 12 dB low-pass sections built from the same parameters.
		/// </summary>
		[Filter("Low-Pass:24dB LR", FilterClass.LowPass)]
		public class LowPass24Function : IFilter
		{
			/// <summary>
			/// Resolved through the registry by type name on each access, so it reflects later
			/// description changes made through DigiFunctionDescription.
			/// </summary>
			public virtual FilterAttribute Attributes { get { return FilterInfo(GetType().Name); } }
			public double DefaultQ { get { return 0.7; } }

			private IFilter _filter;
			public long Fs;
			FilterParam _parameters;
			public FilterParam Parameters { get { return _parameters; } set { _parameters = value; } }

			/// <summary>
			/// Two identical sections in series multiply their responses, so each value is the
			/// single section's response squared.
			/// </summary>
			public Complex[] Calculate(double[] F)
			{
				var ret = new Complex[F.Length];
				Complex temp;
				for (int i = 0; i < F.Length; i++)
				{
					temp = _filter.Calculate(F[i]);
					ret[i] = temp * temp;
				}
				return ret;
			}

			public Complex Calculate(double F)
			{
				var temp = _filter.Calculate(F);
				return temp * temp;
			}


			/// <summary>
			/// The inner section is built only here, so a later change to Parameters alone does not
			/// reach _filter until Set is called again.
			/// </summary>
			public void Set(FilterParam param, long samplingFrequency)
			{
				Parameters = param;
				Fs = samplingFrequency;
				_filter = new LowPass12Function(_parameters, Fs);
			}


			/// <summary>
			/// Returns the inner section's biquads twice in a row, which is the list a processor
			/// needs to run the cascade.
			/// </summary>
			public List<FilterBiquad> Get()
			{
				var ret = new List<FilterBiquad>();
				ret.AddRange(_filter.Get());
				ret.AddRange(_filter.Get());
				return ret;
			}

			public LowPass24Function(FilterParam p, long fs)
			{
				Set(p, fs);
			}

		}


		/// <summary>
		/// Same structure as LowPass24Function, built from HighPass12Function.
		/// </summary>
		[Filter("High-Pass:24dB LR", FilterClass.HighPass)]
		public class HighPass24Function : IFilter
		{
			public virtual FilterAttribute Attributes { get { return FilterInfo(GetType().Name); } }

			public double DefaultQ { get { return 0.7; } }

			private IFilter _filter;
			public long Fs;

			public FilterParam Parameters { get; set; }

			public Complex[] Calculate(double[] F)
			{
				var ret = new Complex[F.Length];
				Complex temp;
				for (int i = 0; i < F.Length; i++)
				{
					temp = _filter.Calculate(F[i]);
					ret[i] = temp * temp;
				}
				return ret;
			}

			public Complex Calculate(double F)
			{
				var temp = _filter.Calculate(F);
				return temp * temp;
			}

			public void Set(FilterParam param, long samplingFrequency)
			{
				Parameters = param;
				Fs = samplingFrequency;
				_filter = new HighPass12Function(Parameters, Fs);
			}


			public List<FilterBiquad> Get()
			{
				var ret = new List<FilterBiquad>();
				ret.AddRange(_filter.Get());
				ret.AddRange(_filter.Get());
				return ret;
			}

			public HighPass24Function(FilterParam p, long fs)
			{
				Set(p, fs);
			}
		}


		/// <summary>
		/// Spreads a tilt over a run of low shelves whose corner frequencies come from
		/// Sequences.Log between 20 Hz and F.
		/// </summary>
		[Filter("Skew Low", FilterClass.LowShelf)]
		public class LowSkewFunction : IFilter
		{
			public virtual FilterAttribute Attributes { get { return FilterInfo(GetType().Name); } }
			public double DefaultQ { get { return 0.7; } }

			public FilterParam Parameters { get; set; }

			FilterParam[] iparams;
			IFilter[] ifilters;

			public long Fs;

			public Complex[] Calculate(double[] F)
			{
				var ret = new Complex[F.Length];
				for (int i = 0; i < F.Length; i++)
				{
					ret[i] = Calculate(F[i]);
				}
				return ret;
			}

			/// <summary>
			/// Starts from 1 and multiplies the responses of all shelves in series.
			/// </summary>
			public Complex Calculate(double F)
			{
				var ret = new Complex(1.0, 0);
				for (int i = 0; i < iparams.Length; i++)
				{
					ret *= ifilters[i].Calculate(F);
				}
				return ret;
			}

			public void Set(FilterParam param, long samplingFrequency)
			{
				Parameters = param;
				Fs = samplingFrequency;
				// F is truncated to an int before it is passed on.
				var freqArray = Sequences.Log(20, (int)Parameters.F, 10);
				iparams = new FilterParam[freqArray.Length];
				ifilters = new IFilter[freqArray.Length];
				for (int i = 0; i < freqArray.Length; i++)
				{
					// The total dB is split evenly over the shelves. Example: with 10 shelves each
					// gets dB / 9.5, so -6 dB becomes about -0.632 dB per shelf.
					iparams[i] = new FilterParam()
					{
						F = freqArray[i],
						dB = param.dB / (freqArray.Length - 0.5),
						Q = 0.7
					};
					ifilters[i] = new LowShelfFunction(iparams[i], samplingFrequency);
				}
			}

			/// <summary>
			/// Select is used only for its side effect; ToList forces it, so the biquads are
			/// appended in shelf order.
			/// </summary>
			public List<FilterBiquad> Get()
			{
				var ret = new List<FilterBiquad>();
				ifilters.Select(a =>
				{
					ret.AddRange(a.Get());
					return 0;
				}).ToList();
				return ret;
			}

			public LowSkewFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}
		}


		/// <summary>
		/// Same scheme as LowSkewFunction, using high shelves on frequencies from Sequences.Log
		/// between F and 20000 Hz.
		/// </summary>
		[Filter("Skew High", FilterClass.HighShelf)]
		public class HighSkewFunction : IFilter
		{
			public virtual FilterAttribute Attributes { get { return FilterInfo(GetType().Name); } }
			public double DefaultQ { get { return 0.7; } }

			public FilterParam Parameters { get; set; }

			FilterParam[] iparams;
			IFilter[] ifilters;

			public long Fs;

			public Complex[] Calculate(double[] F)
			{
				var ret = new Complex[F.Length];
				for (int i = 0; i < F.Length; i++)
				{
					ret[i] = Calculate(F[i]);
				}
				return ret;
			}

			public Complex Calculate(double F)
			{
				var ret = new Complex(1.0, 0);
				for (int i = 0; i < iparams.Length; i++)
				{
					ret *= ifilters[i].Calculate(F);
				}
				return ret;
			}

			public void Set(FilterParam param, long samplingFrequency)
			{
				Parameters = param;
				Fs = samplingFrequency;
				var freqArray = Sequences.Log((int)Parameters.F, 20000, 10);
				iparams = new FilterParam[freqArray.Length];
				ifilters = new IFilter[freqArray.Length];
				for (int i = 0; i < freqArray.Length; i++)
				{
					iparams[i] = new FilterParam()
					{
						F = freqArray[i],
						dB = param.dB / (freqArray.Length - 0.5),
						Q = 0.7
					};
					ifilters[i] = new HighShelfFunction(iparams[i], samplingFrequency);
				}
			}

			public List<FilterBiquad> Get()
			{
				var ret = new List<FilterBiquad>();
				ifilters.Select(a =>
				{
					ret.AddRange(a.Get());
					return 0;
				}).ToList();
				return ret;
			}

			public HighSkewFunction(FilterParam p, long fs)
			{
				Set(p, fs);
			}
		}

		/// <summary>
		/// Cascades caller-supplied raw biquads. It has no Filter attribute, so the static scan
		/// does not register it under its own name.
		/// </summary>
		public class GenericBiquadFiltersFunction : IFilter
		{
			public virtual FilterAttribute Attributes { get { return FilterInfo(GetType().Name); } }
			public double DefaultQ { get { return _DefaultQ; } }

			public FilterParam Parameters { get; set; }

			FilterParam[] iparams;
			IFilter[] ifilters;

			public long Fs;

			public Complex[] Calculate(double[] F)
			{
				var ret = new Complex[F.Length];
				for (int i = 0; i < F.Length; i++)
				{
					ret[i] = Calculate(F[i]);
				}
				return ret;
			}

			/// <summary>
			/// An empty biquad list leaves the product at 1, a flat response.
			/// </summary>
			public Complex Calculate(double F)
			{
				var ret = new Complex(1.0, 0);
				for (int i = 0; i < ifilters.Length; i++)
				{
					ret *= ifilters[i].Calculate(F);
				}
				return ret;
			}

			/// <summary>
			/// Only stores the values; the section array built by the constructor is not rebuilt.
			/// </summary>
			public void Set(FilterParam param, long samplingFrequency)
			{
				Parameters = param;
				Fs = samplingFrequency;
			}

			public List<FilterBiquad> Get()
			{
				var ret = new List<FilterBiquad>();
				ifilters.Select(a =>
				{
					ret.AddRange(a.Get());
					return 0;
				}).ToList();
				return ret;
			}

			public FilterClass _Class = FilterClass.Biquad;
			public double _DefaultQ = 0.7;

			/// <summary>
			/// Wraps each supplied FilterBiquad in a GenericBiquadFunction at the same Fs, keeping
			/// the list order; Parameters is left unset.
			/// </summary>
			public GenericBiquadFiltersFunction(List<FilterBiquad> biquads, long fs)
			{
				Fs = fs;
				ifilters = (from a in biquads select new GenericBiquadFunction(a, fs)).ToArray();
			}
		}

		#endregion "Four Biquad Filters"

	}
}
