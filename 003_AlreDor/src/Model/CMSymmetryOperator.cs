using CMUtils;
using CMUtils.Internal;
using System;
using System.Globalization;

namespace AlreDor.Model
{
	/// <summary>
	/// A crystallographic symmetry operator: an integer rotation matrix plus a fractional
	/// translation, one row per axis.
	/// </summary>
	public class CMSymmetryOperator : ICloneable
	{
		#region **** Ivars ****
		/// <summary>
		/// Parallel tables: entry j maps the three decimals of a translation to the fraction
		/// kNumerc[j]/kDenomc[j]. "166" and "167" both give 1/6, so either rounding matches. Entry
		/// 0 yields blanks for a zero translation.
		/// </summary>
		private static string[] kTransc = { "000", "166", "167", "125", "250", "333", "375", "500", "625", "666", "667", "750", "833", "875" };
		private static char[] kNumerc = { ' ', '1', '1', '1', '1', '1', '3', '1', '5', '2', '2', '3', '5', '7' };
		private static int kNumNumerc = kNumerc.Length;
		private static char[] kDenomc = { ' ', '6', '6', '8', '4', '3', '8', '2', '8', '3', '3', '4', '6', '8' };
		private static int kNumDenomc = kDenomc.Length;

		/// <summary>
		/// Represents the rotation matrix
		/// </summary>
		public CMIntMatrix Rotation { get; set; }

		/// <summary>
		/// Represents the translation matrix
		/// </summary>
		public CMVector Transformation { get; set; }
		#endregion

		#region **** Lifecycle ****
		public CMSymmetryOperator() { Init(); }

		/// <summary>
		/// Initialise the symmetry operator from a string (symcard).
		/// </summary>
		public CMSymmetryOperator(string symcard) : this()
		{
			string symcardTrimmed = symcard.Trim();
			symcard = StringUtils.ToUTF8( symcardTrimmed, true);

			int l = symcardTrimmed.Length;
			int j, k;
			j = 0;
			k = 0;
			string[] au = { string.Empty, string.Empty, string.Empty };

			// The symcard is split into three axis strings. A comma ends an axis. A space or tab
			// ends one only after it has collected a character, so blanks inside a term such as "x
			// - y" also start a new axis. After the third axis, all further text goes to z. Only
			// signs, '/', digits 1 to 9 and x, y, z are kept: "-y, x-y, z+1/2" gives "-y", "x-y"
			// and "z+1/2".
			for (int i = 0; i < l; i++)
			{
				char c = symcard[i];

				switch (c)
				{
					case ',':
						if (j < 2)
						{
							j++;
							k = 0;
						}
						break;

					case ' ':
					case '\t':
						if (k > 0)
						{
							if (j < 2)
							{
								j++;
								k = 0;
							}
						}
						break;

					case '-':
					case '+':
					case '/':
					case '1':
					case '2':
					case '3':
					case '4':
					case '5':
					case '6':
					case '7':
					case '8':
					case '9':
					case 'x':
					case 'X':
					case 'y':
					case 'Y':
					case 'z':
					case 'Z':
						au[j] += c;
						k++;
						break;

					default:
						break;
				}
			} // for loop

			SetXString(StringUtils.FromUTF8(au[0]));
			SetYString(StringUtils.FromUTF8(au[1]));
			SetZString(StringUtils.FromUTF8(au[2]));
		}

		private void Init()
		{
			Rotation = new CMIntMatrix();
			Transformation = new CMVector();
		}
		#endregion

		#region **** Public ****

		/// <summary>
		/// Return the symmetry operator as a string.
		/// In this representation, each column corresponds to a axis.
		/// This is different from ZalsaTor where each line corresponds to an axis. 
		/// 
		/// Example:
		/// This is what we use (example for a primitve tetragonal unit cell):
		/// x            -y,x-y,z+1/2  -x,-y,-z
		///
		/// This is what ZalsaTor use: 
		/// 0                 0                 0                 
		/// 0                 0                 0                 
		/// 0                 0                 0                 ;
		///
		/// x                -y                -x                 
		/// y                 x-y              -y                 
		/// 1/2               1/2               0                 ;
		///
		///	</summary>
		/// <param name="useCommas"></param>
		/// <returns>A string representing the symmetry operator</returns>
		public string ConvertToString( bool useCommas = false)
		{
			// Copied so that shifting negative components up by one leaves Transformation
			// unchanged.
			var v = new CMVector(Transformation.X, Transformation.Y, Transformation.Z);
			CMIntMatrix m = Rotation;
			string A;
			string[] strings = new string[3];

			for (int i = 0; i < 3; i++)
			{
				if (v[i] < 0)
				{
					++v[i];
				}

				strings[i] = "";
				// "0.500" without its first two characters is "500", which matches table entry 7
				// and gives "1/2". A value with no entry leaves three blanks.
				A = string.Format("{0,5:0.000}", v[i]);

				for (int j = 0; j < 14; j++)
				{
					if (kTransc[j] == A.Substring(2))
					{
						strings[i] += (kNumerc[j]);
						strings[i] += (kNumerc[j] > ' ') ? '/' : ' ';
						strings[i] += kDenomc[j];
						break;
					}
				}

				if (strings[i].Length < 3)
				{
					strings[i] = "   ";
				}

				// Each axis string is the fraction followed by signed terms, e.g. "1/2+z" for
				// translation 1/2 and row (0, 0, 1).
				if (m.Matrix[i, 0] > 0)
				{
					strings[i] += "+x";
				}
				else if (m.Matrix[i, 0] < 0)
				{
					strings[i] += "-x";
				}

				if (m.Matrix[i, 1] > 0)
				{
					strings[i] += "+y";
				}
				else if (m.Matrix[i, 1] < 0)
				{
					strings[i] += "-y";
				}

				if (m.Matrix[i, 2] > 0)
				{
					strings[i] += "+z";
				}
				else if (m.Matrix[i, 2] < 0)
				{
					strings[i] += "-z";
				}
			}

			for (int i = 0; i < 3; i++)
			{
				// Each part is padded to seven characters so the columns line up; with commas, all
				// spaces are removed again.
				var l = 7 - strings[i].Length;

				while (l-- > 0)
				{
					strings[i] += " ";
				}
			}
			if (!useCommas)
			{
				return string.Format("{0,7}  {1,7}  {2,7}", strings[0], strings[1], strings[2]);
			} else
			{
				return string.Format("{0,7},{1,7},{2,7}", strings[0], strings[1], strings[2]).Replace(" ", "");
			}
		}

		/// <summary>
		/// Return true if the rotation of this symmetry operator is the same as the one from the symmetry operator given in argument.
		/// </summary>
		/// <param name="symmetryOperator"></param>
		/// <returns></returns>
		public bool HasSameRotation( CMSymmetryOperator symmetryOperator)
		{
			bool bSameRotation;

			if (symmetryOperator.Rotation == Rotation)
			{
				bSameRotation = true;
			}
			else
			{
				bSameRotation = false;
			}

			return bSameRotation;
		} // SameRotation

		// Return true if the translation of this symmetry operator is the same as the one from the symmetry operator given in argument.
		public bool HasSameTranslation(CMSymmetryOperator symmetryOperator)
		{
			bool bSameTranslation;

			// Compute the difference between both symmetry operator translations:
			CMVector v = Transformation - symmetryOperator.Transformation;

			// Only the fractional part counts, so translations a whole cell apart are equal: 0.75
			// and -0.25 differ by 1.0, which Frac turns into 0. Each axis must agree within 1e-5,
			// so a difference of 0.99999 still counts as unequal.
			v.X = Math.Abs(Frac(v.X));
			v.Y = Math.Abs(Frac(v.Y));
			v.Z = Math.Abs(Frac(v.Z));

			if ((v.X < 1e-5) && (v.Y < 1e-5) && (v.Z < 1e-5))
			{
				bSameTranslation = true;
			}
			else
			{
				bSameTranslation = false;
			}

			return bSameTranslation;
		} // SameTranslation

		// Return true if this symmetry operator is equal to the one from the symmetry operator given in argument.
		public bool IsEqualTo(CMSymmetryOperator op)
		{
			bool answer = false;

			// Translations are compared only when the rotations match.
			if (HasSameRotation(op))
			{
				answer = HasSameTranslation(op);
			}

			return answer;
		}

		private double Frac(double value)
		{
			return value - Math.Truncate(value);
		}
		#endregion

		#region **** Symmetry operators operations ****

		// Return true if this symmetry operator is the identity: unit rotation, no translation (modulo whole cells)
		public bool IsIdentityOperator()
		{
			return IsEqualTo(new CMSymmetryOperator("x y z"));
		}

		// Return true if this symmetry operator and 'op' differ only by 'translation' (a centring translation):
		// the same rotation, with this translation equal to that of 'op' plus 'translation' modulo whole cells.
		public bool IsRelatedTo(CMSymmetryOperator op, CMVector translation)
		{
			CMSymmetryOperator shifted = (CMSymmetryOperator)op.Clone();
			shifted.Transformation = CMVectorMath.Add(op.Transformation, translation);
			return IsEqualTo(shifted);
		}

		// Return true if this symmetry operator is an inversion operator
		public bool IsInversionOperator()
		{
			return CMVectorMath.IsInversion(Rotation);
		}

		// Return the inverse of this symmetry operator
		public CMSymmetryOperator Inverse()
		{
			CMSymmetryOperator inverseSymOperator = (CMSymmetryOperator)Clone();
			CMIntMatrix rotationMatrix = inverseSymOperator.Rotation;

			// Every rotation entry is negated; the translation stays as cloned.
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					rotationMatrix.Matrix[i, j] *= -1;
				}
			}
			inverseSymOperator.Rotation = rotationMatrix;

			return inverseSymOperator;
		}

		// Apply 'symOperator' to this symmetry operation. 
		public CMSymmetryOperator ApplyOperator(CMSymmetryOperator symOperator)
		{
			// Transformation is cloned so that adding to it leaves this operator unchanged.
			var symOpStruct = new CMSymmetryOperator()
			{
				Transformation = Transformation.Clone()
			};

			// The result applies this operator after symOperator: translation t + R*t' and
			// rotation R*R', with the translation wrapped by InsideCell.
			symOpStruct.Transformation.X += Rotation[0, 0] * symOperator.Transformation.X + Rotation[0, 1] * symOperator.Transformation.Y + Rotation[0, 2] * symOperator.Transformation.Z;
			symOpStruct.Transformation.Y += Rotation[1, 0] * symOperator.Transformation.X + Rotation[1, 1] * symOperator.Transformation.Y + Rotation[1, 2] * symOperator.Transformation.Z;
			symOpStruct.Transformation.Z += Rotation[2, 0] * symOperator.Transformation.X + Rotation[2, 1] * symOperator.Transformation.Y + Rotation[2, 2] * symOperator.Transformation.Z;

			symOpStruct.Transformation = CMVectorMath.InsideCell(symOpStruct.Transformation);

			CMIntMatrix rotationA = Rotation;
			CMIntMatrix rotationB = symOperator.Rotation;
			CMIntMatrix rotationMatrix = CMMatrixMath.MultiplyIntMatrix(rotationA, rotationB);

			CMSymmetryOperator symOperatorOut = new CMSymmetryOperator
			{
				Rotation = rotationMatrix,
				Transformation = symOpStruct.Transformation
			};

			return symOperatorOut;
		}
		#endregion

		#region **** Symmetry operators transformations ****

		// Move the symmetry operator by 'translation'. The translation is a vector giving the translation applied to the symmetry operator.
		public void AddTranslation(CMVector translation)
		{
			CMVector v;
			for (int i = 0; i < 3; i++)
			{
				// Each incoming component is first reduced to [0, 1], e.g. 1.5 becomes 0.5 and
				// -0.25 becomes 0.75; exactly 1.0 is kept. The caller's vector is overwritten with
				// these values.
				double d = translation[i];
				if (d > 1.0)
					d -= Math.Floor(d);
				else if (d < 0.0)
					d -= Math.Floor(d);
				translation[i] = d;
			}

			v = CMVectorMath.Add(Transformation, translation);

			for (int i = 0; i < 3; i++)
			{
				// The sum is brought back by one cell: 0.75 + 0.5 = 1.25 becomes 0.25. Anything
				// above 0.99999 drops by one, so a value just under 1 becomes just under 0.
				if (v[i] > 0.99999)
				{
					--v[i];
				}
				else if (v[i] < -1e-5)
				{
					++v[i];
				}
			}

			Transformation = v;
		} // AddTranslation

		// Rotate 'vec' according to the symOperator. (using the rotation matrix)
		public CMVector RotateVector(CMVector vec)
		{
			return CMVectorMath.MultiplyMatrix(vec, Rotation );
		}

		// Rotate 'vec' according to the symOperator. (using the rotation matrix)
		// This time, the result is 'vec' transformed directly by 'symOperator'. 
		public CMVector RotateVector(CMVector vec, CMVector originShift )
		{
			// Rotates about the point -originShift instead of the origin: shift, rotate, then
			// shift back.
			CMVector v = CMVectorMath.Add(vec, originShift );

			var v1 = RotateVector(v);

			v1 = CMVectorMath.SubtractVector(v1, originShift );

			return v1;
		}

		// Transform 'vec' according to the symOperator . (using the rotation matrix ans the translation matrix)
		public CMVector TransformVector(CMVector vec)
		{
			var v = RotateVector(vec);
			v = CMVectorMath.Add(v, Transformation);
			return v;
		}

		// Transform 'vec' according to the symOperator . (using the rotation matrix ans the translation matrix)
		public CMVector TransformVector(CMVector vec, CMVector originShift )
		{
			// Applies the full transform about the point -originShift.
			var v = CMVectorMath.Add(vec, originShift );

			var v1 = TransformVector(v);

			v1 = CMVectorMath.SubtractVector(v1, originShift );

			return v1;
		} // transformVector

		#endregion

		#region **** Symmetry operators XYZ instances handling
		public string FormattedXString()
		{
			return FormattedStringForAxis(0);
		}

		public string FormattedYString()
		{
			return FormattedStringForAxis(1);
		}

		public string FormattedZString()
		{
			return FormattedStringForAxis(2);
		}

		private string FormattedStringForAxis(int iAxis)
		{
			string astr = "";
			bool hadTranslation = false;

			var translation = new CMVector(Transformation.X, Transformation.Y, Transformation.Z);
			CMIntMatrix rotation = Rotation;

			// Works on a copy; a negative component is shifted up by one cell before printing.
			if (translation[iAxis] < 0)
			{
				++translation[iAxis];
			}
			// Translations within 0.001 of a whole cell are not printed.
			if (translation[iAxis] > 0.001 && translation[iAxis] < 0.999)
			{
				hadTranslation = true;
				astr = MathExtension.StringForFraction(translation[iAxis]);
			}

			var Mi = Rotation;
			var bstr = "";
			int sgn = 0;

			// A '+' goes before a positive term only when something precedes it. Row (1, -1, 0)
			// with no translation gives "x-y". Translation 1/2 with row (0, 0, 1) gives "½+z", as
			// StringForFraction writes a fraction as one character. An empty row with no
			// translation gives an empty string.
			if (Mi.Matrix[iAxis, 0] > 0)
			{
				if (hadTranslation)
					bstr += "+";
				bstr += "x";
			}
			else if (Mi.Matrix[iAxis, 0] < 0)
			{
				bstr += "-";
				bstr += "x";
			}
			if (bstr.Length > 0)
				sgn = 1;

			if (Mi.Matrix[iAxis, 1] > 0)
			{
				if (hadTranslation || sgn > 0)
					bstr += "+";
				bstr += "y";
			}
			else if (Mi.Matrix[iAxis, 1] < 0)
			{
				bstr += "-";
				bstr += "y";
			}
			if (bstr.Length > 0)
				sgn = 1;

			if (Mi.Matrix[iAxis, 2] > 0)
			{
				if (hadTranslation || sgn > 0)
					bstr += "+";
				bstr += "z";
			}
			else if (Mi.Matrix[iAxis, 2] < 0)
			{
				bstr += "-";
				bstr += "z";
			}

			var answer = astr + bstr;
			return answer;
		}

		public void SetXString(string text)
		{
			SetSymmetryForAxis(0, text);
		}

		public void SetYString(string text)
		{
			SetSymmetryForAxis(1, text);
		}

		public void SetZString(string text)
		{
			SetSymmetryForAxis(2, text);
		}

		private void SetSymmetryForAxis(int iAxis, string axisString)
		{
			// Null or empty text leaves this axis as it was.
			if (string.IsNullOrEmpty(axisString))
				return;

			var astr = StringUtils.ToUTF8(axisString, true);

			double t = 0;
			double d = 1;
			int f = 0;
			int sgn = 1;

			// The row is cleared first so that terms from an earlier setting do not survive.
			Rotation[iAxis] = new CMIntVector(0, 0, 0);

			int n, i = 0, slen = astr.Length;
			char c;
			while (i < slen)
			{
				// A sign applies to the letters and digits after it until the next sign. Digits
				// before '/' set the signed numerator; digits after it set the denominator. '0',
				// '.' and ',' are ignored. "-y+1/2" gives row (0, -1, 0) and translation 1/2.
				c = astr[i++];
				switch (c)
				{
					case '-':
						sgn = -1;
						break;
					case '+':
						sgn = 1;
						break;
					case '/':
						f = 1;
						break;
					case 'x':
					case 'X':
						Rotation.Matrix[iAxis, 0] = sgn;
						break;
					case 'y':
					case 'Y':
						Rotation.Matrix[iAxis, 1] = sgn;
						break;
					case 'z':
					case 'Z':
						Rotation.Matrix[iAxis, 2] = sgn;
						break;
					case '1':
					case '2':
					case '3':
					case '4':
					case '5':
					case '6':
					case '7':
					case '8':
					case '9':
						n = (c - '1' + 1);
						if (f == 0)
							t = sgn * n;
						else
							d = n;
						break;
					case ',':
					case '.':
					case '0':
						{
						}
						break;
				}
			}

			// One cell is added or subtracted once: "x-1/2" gives -0.5, which is stored as 0.5.
			Transformation[iAxis] = t / d;
			if (Transformation[iAxis] > 1)
			{
				Transformation[iAxis] -= 1.0;
			}
			else if (Transformation[iAxis] < 0)
			{
				Transformation[iAxis] += 1.0;
			}

			CMIntVector r = Rotation[iAxis];

			// Text with no letter, such as "1/2", keeps the axis itself, so on axis 0 it means
			// x+1/2.
			if (r.X == 0 && r.Y == 0 && r.Z == 0)
			{
				Rotation[iAxis, iAxis] = 1;
			}
		}

		/// <summary>
		/// Return the string represenation for a given axis.
		/// </summary>
		/// <param name="iAxis"></param>
		/// <returns></returns>
		public string StringForAxis(int iAxis)
		{
			var v = new CMVector(Transformation.X, Transformation.Y, Transformation.Z);
			CMIntMatrix rotation = Rotation;
			string s;

			if (v[iAxis] < 0)
			{
				// Negative components are printed one cell higher. Characters 2 to 4 of "0.500"
				// are the three decimals looked up in the tables.
				s = string.Format("{0,5:0.000}", v[iAxis] + 1);
			}
			else
			{
				s = string.Format("{0,5:0.000}", v[iAxis]);
			}

			string s1 = string.Format("{0}{1}{2}", s[2], s[3], s[4]);
			string t = "";

			for (int i = 0; i < 14; i++)
			{
				if (s1 == kTransc[i])
				{
					t += kNumerc[i];

					if (kNumerc[i] > ' ')
						t += "/";
					else
						t += " ";

					t += kDenomc[i];
				}
			}

			// Unlike the formatted strings, every positive term gets a leading '+'. Row (1, 0, 0)
			// with zero translation gives three blanks and then "+x".
			if (rotation[iAxis][0] > 0)
			{
				t += "+";
				t += "x";
			}
			else if (rotation[iAxis][0] < 0)
			{
				t += "-";
				t += "x";
			}

			if (rotation[iAxis][1] > 0)
			{
				t += "+";
				t += "y";
			}
			else if (rotation[iAxis][1] < 0)
			{
				t += "-";
				t += "y";
			}

			if (rotation[iAxis][2] > 0)
			{
				t += "+";
				t += "z";
			}
			else if (rotation[iAxis][2] < 0)
			{
				t += "-";
				t += "z";
			}

			return StringUtils.FromUTF8(t);
		}

		#endregion

		/// <summary>
		/// Make the coordinates 'nice', rounding them to the nearest simple fraction - if they are there already.
		/// </summary>
		public void TidyTranslations()   // make the coordinates 'nice', rounding them to the nearest simple fraction - if they are there already
		{
			// Every component is replaced by its nearest table value, however far off it is: 0.49
			// becomes 0.5 and 0.3 becomes 0.3333. Ties keep the earlier entry, negatives become 0,
			// and values above 1 become 1.
			double[] kFracs = { 0, 0.125, 0.16666666666666666, 0.2, 0.25, 0.3333333333333333, 0.375, 0.4, 0.5, 0.6, 0.625, 0.6666666666666666, 0.675, 0.75, 0.8333333333333334, 0.875, 1 };
			int numFracs = kFracs.Length;

			for (int iAxis = 0; iAxis < 3; iAxis++)
			{
				double smallest, t;
				int index;

				smallest = double.MaxValue;
				index = 0;

				for (int j = 0; j < numFracs; j++)
				{
					t = Math.Abs(Transformation[iAxis] - kFracs[j]);

					if (t < smallest)
					{
						smallest = t;
						index = j;
					}
				}

				Transformation[iAxis] = kFracs[index];
			}
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}  {1}  {2}", FormattedXString(), FormattedYString(), FormattedZString());
		}

		#region **** Others ****
		/// <summary>
		/// Clone this object.
		/// </summary>
		/// <returns>A clone of this object.</returns>
		public virtual object Clone()
		{
			// Rotation and translation are cloned so that the copy can be changed independently.
			var newObject = new CMSymmetryOperator
			{
				Rotation = Rotation.Clone(),
				Transformation = Transformation.Clone()
			};

			return newObject;
		}
		#endregion
	}
}
