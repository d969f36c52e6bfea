/*
 * Deterministic, world-wrapping noise and scatter fields for placing scenery: Hash mixes an
 * integer with a salt, Unit and Seed reduce that to a fraction or a non-negative int, and Perlin
 * and Terrain build 1D noise that tiles over the route's width. As the type initialises, Scatter
 * lays out one sorted list of sites per Kind, spaced more tightly where noise density is high, and
 * Between returns the sites in a range, continuing from the world's start when the range runs past
 * its end.
 */
using System;
using System.Collections.Generic;

namespace JalriNia {
	internal static class SceneryField {
		internal enum Kind { Tree, Understory, Rock, Structure, Lamp, Foreground, Water, Air, Bird, Acoustic, Cloud, Star }
		internal struct Site {
			public readonly int X;
			public readonly int Seed;
			public Site(int x, int seed) { X = x; Seed = seed; }
		}

		public static uint Hash(int value, int salt) {
			uint x = (uint)(value * unchecked((int)0x9e3779b9) + salt * unchecked((int)0x85ebca6b));
			x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; return x ^ (x >> 16);
		}
		/// <summary>
		/// The top 24 bits divided by 2^24, a value in [0, 1).
		/// </summary>
		public static double Unit(int value, int salt) { return (Hash(value, salt) >> 8) / 16777216.0; }
		public static int Seed(int value, int salt) { return (int)(Hash(value, salt) & int.MaxValue); }
		public static double Mix(double a, double b, double t) { return a + (b - a) * t; }
		public static double Clamp(double value) { return Math.Max(0, Math.Min(1, value)); }

		public static double Perlin(double worldX, double wavelength, int salt) {
			// Lattice points are taken modulo period, a whole number of cells per world width, so
			// the noise matches where the world wraps; each gradient lies in [−1, 1), the value is
			// 0 at every lattice point, and the quintic fade blends neighbours.
			int period = Math.Max(1, (int)Math.Round(Route.WorldWidth / wavelength));
			double at = Route.Wrap(worldX) * period / Route.WorldWidth;
			int lower = (int)at;
			double f = at - lower;
			double a = (2 * Unit(lower % period, salt) - 1) * f;
			double b = (2 * Unit((lower + 1) % period, salt) - 1) * (f - 1);
			double smooth = f * f * f * (f * (f * 6 - 15) + 10);
			return Mix(a, b, smooth) * 2;
		}
		public static double Terrain(double x, double wavelength, int salt) {
			// Four octaves whose weights sum to 1.
			return Perlin(x, wavelength, salt) * .59 + Perlin(x, wavelength * .43, salt + 29) * .25
				+ Perlin(x, wavelength * .17, salt + 83) * .11 + Perlin(x, wavelength * .071, salt + 137) * .05;
		}
		public static double Density(double x, int salt) { return Clamp(.5 + Terrain(x, 460, salt) * 1.4 + Perlin(x, 1300, salt + 37) * .59); }
		private static Site[] Scatter(int salt, int minimum, int maximum, int wavelength) {
			var output = new List<Site>();
			double at = Unit(salt, 91) * maximum;
			for (int index = 0; at < Route.WorldWidth; index++) {
				double density = Clamp(.49 + Terrain(at, wavelength, salt) * 1.56 + Perlin(at, wavelength * 3, salt + 3) * .41);
				// Gap runs from maximum at density 0 to minimum at density 1, is jittered by a
				// factor in [0.52, 1.56) and never drops below 0.62 × minimum, so X only
				// increases, which Between's binary search needs.
				double gap = Mix(maximum, minimum, Math.Pow(density, .62));
				int x = (int)Math.Round(at);
				if (x < Route.WorldWidth) output.Add(new Site(x, Seed(x, salt)));
				at += Math.Max(minimum * .62, gap * (.52 + 1.04 * Unit(index, salt + 13)));
			}
			// Drops the last site when it sits within minimum/2 of the first across the wrap.
			if (output.Count > 1 && output[0].X + Route.WorldWidth - output[output.Count - 1].X < minimum / 2) output.RemoveAt(output.Count - 1);
			return output.ToArray();
		}

		/// <summary>
		/// One field per Kind, in enum order.
		/// </summary>
		private static readonly Site[][] Fields = {
			Scatter(113, 17, 134, 520), Scatter(191, 6, 64, 260), Scatter(273, 29, 217, 360),
			Scatter(347, 107, 520, 1200), Scatter(421, 87, 770, 1360), Scatter(517, 130, 510, 760),
			Scatter(601, 14, 73, 300), Scatter(677, 7, 34, 310), Scatter(773, 55, 310, 740),
			Scatter(853, 71, 162, 520), Scatter(911, 130, 511, 620), Scatter(997, 18, 95, 470)
		};
		public static IEnumerable<Site> Between(Kind category, double left, double right) {
			var field = Fields[(int)category];
			double start = Route.Wrap(left);
			double end = start + Math.Min(right - left, Route.WorldWidth);
			int low = 0, high = field.Length;
			// Finds the first site at or after start.
			while (low < high) { int middle = (low + high) / 2; if (field[middle].X < start) low = middle + 1; else high = middle; }
			for (int index = low; index < field.Length && field[index].X < end; index++) yield return field[index];
			// A range past the world end continues from index 0, stopping before low so no site
			// repeats; these sites keep their in-world X.
			if (end > Route.WorldWidth) for (int index = 0; index < low && field[index].X < end - Route.WorldWidth; index++) yield return field[index];
		}

		public static int LandmarkOffset(int biome, int slot) {
			int salt = biome * 4 + slot;
			// Slot n lands near 4608 × (n + 1), jittered by up to about ±1405, so slot 0 falls
			// between roughly 3203 and 6013.
			double spacing = 4608;
			double start = spacing * (slot + 1);
			return (int)Math.Round(start + (Unit(salt, 1373) - .5) * spacing * .61);
		}
	}
}
