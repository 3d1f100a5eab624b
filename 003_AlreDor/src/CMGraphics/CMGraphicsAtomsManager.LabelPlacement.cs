using GlmNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AlreDor.Model;
using CMUtils;

namespace AlreDor.CMGraphics
{
	public partial class CMGraphicsAtomsManager
	{
		private static readonly float kMinSphereRadius = 0.02f;
		private static readonly int kMinEllipsoidDetail = 2;
		private static readonly int kMaxEllipsoidDetail = 32;

		/// <summary>
		/// Computes LabelBearing in degrees for each visible, labelled atom whose scaled radius is
		/// at least 2, by marking the 360 one-degree sectors covered by bonds to visible neighbours
		/// and centring the label in the widest free run.
		/// </summary>
		private void AutoPositionLabelsForStructure(CMStructure structure)
		{
			//auto position labels so there is min overlap with atoms/bonds

			float angle, distance;

			vec2 origin = GetPositionForAtomLabel(structure.AtomLabelPosition);
			float magnitude = glm.length(origin);

			//array to store free sectors
			bool[] freeSector = Enumerable.Repeat(true, 360).ToArray();
			bool holes;

			CMVector testPosition;
			CMVector bondedNeighbour;

			float radius;
			int i, arrayPosition;
			float[] pathA = new float[3];
			float[] pathB = new float[3];

			int useStartSector, useEndSector;

			int startFreeSector, endFreeSector;

			//at the end of this loop the labelBearing for each visible atom should have been set
			if (structure == null || structure.Atoms == null || structure.Atoms.Count == 0) return;

			int atomsCount = structure.Atoms.Count;

			// Acos of origin.y over the length gives 0 to pi; adding pi when x is negative only
			// shifts that result, and a zero-length origin makes the division NaN.
			angle = (float)Math.Acos((double)(origin.y / magnitude));
			if (origin.x < 0) angle += (float)Math.PI;

			arrayPosition = 0;
			CMPlotSpecs plotSpecs = structure.PlotSpecs;

			//loop through the atoms to calculate their label bearings
			foreach (CMAtom atom in structure.Atoms)
			{
				if (!atom.Visible || atom.Radius * plotSpecs.Scale < 2 || !atom.ShowLabel)
				{
					//atom is not visible, has no label or its radius is too small
					arrayPosition++;
				}
				else
				{
					radius = (float)(structure.BondRadiusFrac * structure.MinBSSphereRadius);
					// Half-width in radians of the arc a bond cylinder covers on the atom's
					// outline; Asin yields NaN once the bond radius exceeds the atom radius.
					distance = (float)Math.Asin(radius / atom.Radius);

					// Rounded up to whole degrees so every sector a bond touches gets marked; for
					// example a ratio of 0.5 gives 30 degrees, blocking a 60-degree span.
					distance = (float)Math.Ceiling(CMMath.RadToDeg * distance);

					angle = (float)Math.Acos((double)(origin.y / magnitude));

					if (origin.x < 0)
						angle += (float)Math.PI;

					testPosition = atom.OrthoCoordinates;

					//reset free sectors
					freeSector = Enumerable.Repeat(true, 360).ToArray();

					List<CMAtom> bondedNeighbours = structure.BondedNeighbours(atom);

					if (bondedNeighbours != null && bondedNeighbours.Count > 0)
					{
						//loop through bonded neighbours selecting those that are visible, and mark off sectors
						foreach (CMAtom neighbour in bondedNeighbours)
						{
							if (!neighbour.Visible) continue;

							bondedNeighbour = neighbour.OrthoCoordinates;

							pathA[0] = (float)testPosition.X;
							pathA[1] = (float)testPosition.Y;
							pathA[2] = 0;

							pathB[0] = (float)bondedNeighbour.X;
							pathB[1] = (float)bondedNeighbour.Y;
							pathB[2] = 0;

							//get vector bearing
							radius = (float)(CMMath.RadToDeg * GetVectorBearing(pathA, pathB) + 90);

							// Space-filling spheres overlap, so the blocked arc comes from the law
							// of cosines on the two radii and the centre distance rather than from
							// the bond radius.
							if (structure.ModelType == CMModelType.kModelTypeSpaceFilling)
							{
								float testA = (float)atom.Radius;
								float testB = (float)neighbour.Radius;

								float testC = (float)CMVectorMath.VectorDistance(testPosition, bondedNeighbour);

								if (testC < (testA + testB))
								{
									// For radii 1 and 1 at distance 1 the cosine is 0.5, so 60
									// degrees either side of the bond bearing are blocked.
									distance = (float)(CMMath.RadToDeg * Math.Acos(Math.Max(-1.0, Math.Min(1.0, (double)(testA * testA + testC * testC - testB * testB) / (2 * testA * testC)))));
								}
								else
								{
									//this atom is not overlapping the current atom - so we use a minimum value
									distance = 10f;
								}
							}

							//get sector and mark it as occupied
							i = (int)radius - (int)distance;

							for (int j = 0; j < 2 * (int)distance; j++)
							{
								if (i < 0) i += 360;
								else if (i >= 360) i -= 360;

								freeSector[i++] = false;
							}
						}
					}

					// False when every sector is the same state, either all blocked or all free
					// with no bonds, and the bearing is then left unchanged.
					holes = GetMaxFreeSector(freeSector, out startFreeSector, out endFreeSector);

					//here we should check if the atom's label bearing lies within the free sector - if not we choose to move it - else we use its existing bearing
					if (!holes)
					{
						//no free sector - make no change to its label position
						angle = angle * (float)CMMath.DegToRad;

						arrayPosition++;

						continue;
					}

					useStartSector = startFreeSector;
					useEndSector = endFreeSector;

					//loop through the sectors to find the sector containing the angle in question
					int defaultAngle = (int)atom.LabelBearing % 360;

					//This is part of the logic to address the issue with 'piercing' where labels can lie in spaces between the attached bonds and interpenetrate them
					if (!BearingLiesInSector(defaultAngle, startFreeSector, endFreeSector))
					{
						if (GetSectorForBearing(freeSector, defaultAngle, out int sectorStart, out int sectorEnd))
						{
							if (freeSector[defaultAngle])
							{
								int chosenSectorSpan = sectorEnd - sectorStart + 1;
								if (sectorEnd < sectorStart) chosenSectorSpan += 360;

								int sectorSpan = endFreeSector - startFreeSector + 1;
								if (endFreeSector < startFreeSector) sectorSpan += 360;

								//One final check - if the end free sector is minimum i.e. 15 degrees and the original sector is greater than 30 degrees then we use that instead
								if ((sectorSpan - chosenSectorSpan < 15) && chosenSectorSpan > 30)
								{
									useStartSector = sectorStart;
									useEndSector = sectorEnd;
								}
							}
						}
					}

					// A run wrapping through 0 is unrolled before taking the midpoint; for example
					// 350 to 20 becomes 350 to 380, midpoint 365, stored as 5.
					if (useStartSector > useEndSector)
						useEndSector += 360;

					angle = 0.5f * (useStartSector + useEndSector);

					angle %= 360;

					atom.LabelBearing = angle;

					angle = (float)CMMath.DegToRad * angle;

					arrayPosition++;
				}
			}
		}

		/// <summary>
		/// Distance from the centre to the ellipsoid surface along the direction, taking the rows
		/// of the matrix as the three semi-axes; each term is a direction cosine over an axis
		/// length, assuming the rows are mutually perpendicular.
		/// </summary>
		internal static float EllipsoidRadiusInDirection(CMUtils.CMMatrix ellipsoidAxes, CMVector direction)
		{
			CMVector axisA = new CMVector(ellipsoidAxes.Matrix[0, 0], ellipsoidAxes.Matrix[0, 1], ellipsoidAxes.Matrix[0, 2]);
			CMVector axisB = new CMVector(ellipsoidAxes.Matrix[1, 0], ellipsoidAxes.Matrix[1, 1], ellipsoidAxes.Matrix[1, 2]);
			CMVector axisC = new CMVector(ellipsoidAxes.Matrix[2, 0], ellipsoidAxes.Matrix[2, 1], ellipsoidAxes.Matrix[2, 2]);
			double DirMag = direction.Magnitude();
			double AMag = axisA.Magnitude();
			double BMag = axisB.Magnitude();
			double CMag = axisC.Magnitude();
			double Coss = CMVectorMath.Dot(axisA, direction) / (AMag * DirMag);
			double Cosss = CMVectorMath.Dot(axisB, direction) / (BMag * DirMag);
			double Cossss = CMVectorMath.Dot(axisC, direction) / (CMag * DirMag);
			double maxDist = System.Math.Sqrt(1.0 / (Coss * Coss / (AMag * AMag) + Cosss * Cosss / (BMag * BMag) + Cossss * Cossss / (CMag * CMag)));
			return (float)maxDist;
		}

		/// <summary>
		/// Estimates the largest radius of the ellipsoid's outline seen along uvw: samples
		/// directions swept from the view axis toward uvw and keeps the widest component
		/// perpendicular to the sweep, then refines around the best sample.
		/// </summary>
		internal static float GetBoundaryEllipseRadius(CMUtils.CMMatrix axes, CMVector uvw)
		{
			//each ellipsoid has its centre at the origin
			//each ellipsoid is aligned along a,b,c which are unit vectors along the corresponding axes
			float maxRadius = 0;

			//each ellipsoid has six axes
			//ua, va, wa, and ub, vb, wb
			//find the distance along each axis to the corresponding ellipsoid boundary

			//loop through the 3 axes
			//construct a vector for the pole
			//take cross product of the pole vector with a vector along a or b to obtain perpendicular
			//move along perpendicular using steps and test to see which is closest to the ellipse boundary (using intersection of pole vector and the boundary nearest to the origin)
			//do twice - once in either direction

			CMVector polee = new CMVector();

			polee = uvw;

			CMVector holder = new CMVector(0, 0, 1);
			CMVector pole = new CMVector();

			double magnitude, length;

			length = (float)Math.Sqrt(polee.X * polee.X + polee.Y * polee.Y + polee.Z * polee.Z);

			// A zero view vector cannot be normalised, so the outline radius is reported as 0.
			if (length == 0) return 0; //something is wrong with the UVW

			for (int n = 0; n < 3; n++)
			{
				//create normalized vector

				pole[n] = polee[n] / length;
			}

			float thetaInterval, theta;
			float justThisSideOfMax;
			float cosTheta, sinTheta;
			float distance;
			long lStep = 20;
			float thetaMax = 0;
			//a 20 step model

			thetaInterval = (float)(CMMath.DegToRad * 180.0 / (lStep + 2.0));

			maxRadius = 0;

			theta = 0;

			for (int n = 0; n < lStep; n++)
			{
				theta += thetaInterval;
				sinTheta = (float)Math.Sin(theta);
				cosTheta = (float)Math.Cos(theta);

				holder[0] = pole[0] * sinTheta + 0 * cosTheta;
				holder[1] = pole[1] * sinTheta + 0 * cosTheta;
				holder[2] = pole[2] * sinTheta + 1 * cosTheta;

				// is this pole coincident with the ellipsoid boundary?
				distance = (float)EllipsoidRadiusInDirection(axes, holder);

				magnitude = Math.Abs(distance * sinTheta);

				if (magnitude > maxRadius)
				{
					maxRadius = (float)magnitude;
					thetaMax = theta;
				}
			}

			// The second pass restarts one coarse step before the best angle and covers two coarse
			// steps in 20 finer increments.
			theta = thetaMax - thetaInterval;

			thetaInterval = 2f * thetaInterval / (lStep + 2);

			justThisSideOfMax = thetaMax;

			for (int n = 0; n < lStep; n++)
			{
				theta += thetaInterval;

				cosTheta = (float)Math.Cos(theta);
				sinTheta = (float)Math.Sin(theta);

				holder[0] = pole[0] * sinTheta + 0 * cosTheta;
				holder[1] = pole[1] * sinTheta + 0 * cosTheta;
				holder[2] = pole[2] * sinTheta + 1 * cosTheta;

				distance = EllipsoidRadiusInDirection(axes, holder);

				magnitude = Math.Abs(distance * sinTheta);

				if (magnitude > maxRadius)
				{
					maxRadius = (float)magnitude;
					justThisSideOfMax = theta;
				}
			}

			return maxRadius;
		}

		/// <summary>
		/// Returns the angle in radians, 0 to 2 pi, from the x axis to the vector A to B in the xy
		/// plane; the third components are ignored and coincident points give 3 pi / 2.
		/// </summary>
		private float GetVectorBearing(float[] xoA, float[] xoB)
		{
			double bearing;

			float[] xoC = new float[2];

			//get xo C
			xoC[0] = xoB[0] - xoA[0];
			xoC[1] = xoB[1] - xoA[1];

			if (xoC[0] == 0)
			{
				if (xoC[1] > 0)
				{
					bearing = Math.PI / 2;
				}
				else
				{
					bearing = (Math.PI * 2) - (Math.PI / 2);
				}
			}
			else if (xoC[1] == 0)
			{
				if (xoC[0] > 0) bearing = 0;
				else bearing = Math.PI;
			}
			else
			{
				//angle between xoC and the x axis
				bearing = Math.Atan(Math.Abs(xoC[1]) / Math.Abs(xoC[0]));

				if (xoC[0] > 0)
				{
					if (xoC[1] > 0)
					{
						//first quadrant
					}
					else
					{
						//fourth quadrant
						bearing = (Math.PI * 2) - bearing;
					}
				}
				else
				{
					if (xoC[1] > 0)
					{
						//second quadrant
						bearing = (Math.PI) - bearing;
					}
					else
					{
						//third quadrant
						bearing = Math.PI + bearing;
					}
				}
			}

			return (float)bearing;
		}

		/// <summary>
		/// Returns the start and end index of the longest run of free sectors, which may wrap past
		/// 359; scanning begins at the first change of state so no run is split at index 0.
		/// </summary>
		private bool GetMaxFreeSector(bool[] freeSector, out int startAngle, out int endAngle)
		{
			int n, i;
			int freeSectorStart = 0;

			startAngle = 0;
			endAngle = 0;

			int freeSectorAngle, freeStart, freeEnd, sectorCount;
			bool presentSector;

			bool contained = false;

			// Comparing against sector 359 makes a run wrapping through 0 count as one run instead
			// of two.
			presentSector = freeSector[359];

			//look for first change
			for (i = 0; i < 360; i++)
			{
				if (freeSector[i] != presentSector)
				{
					freeSectorStart = i;
					contained = true;
					break;
				}
			}

			if (!contained) return false;

			presentSector = freeSector[freeSectorStart];

			freeStart = freeSectorStart;

			n = freeSectorStart + 1;

			freeSectorAngle = 0;

			sectorCount = 0;

			for (int k0 = 0; k0 < 360; k0++)
			{
				if (freeSector[n] != presentSector)
				{
					if (presentSector)
					{
						//we have come to the end of a free section
						freeEnd = n - 1;

						if (freeEnd < 0) freeEnd = 359;

						// Run length including both ends, plus 360 when it wraps; for example 350
						// to 9 gives 20.
						int test = freeEnd - freeStart + 1;

						if (freeStart > freeEnd) test += 360;

						if (test > freeSectorAngle)
						{
							freeSectorAngle = test;
							startAngle = freeStart;
							endAngle = freeEnd;
						}
					}

					freeStart = n;
					sectorCount++;
				}

				presentSector = freeSector[n];

				//change over to new sector

				n++;

				if (n == 360) n = 0;
			}

			return sectorCount > 0;
		}

		/// <summary>
		/// Inclusive test on 0..359 bearings that handles sectors crossing 0.
		/// </summary>
		private bool BearingLiesInSector(int bearing, int sectorStart, int sectorEnd)
		{
			bool contained = false;

			//Test for conditions such as bearing = 359, sectorStart = 0, sectorEnd = 15
			bearing = BringBearingIntoRange(bearing);
			sectorStart = BringBearingIntoRange(sectorStart);
			sectorEnd = BringBearingIntoRange(sectorEnd);

			if (sectorStart > sectorEnd) sectorEnd += 360;

			if ((sectorStart > bearing) && (sectorEnd > bearing)) bearing += 360;		//test for conditions such as bearing = 10, sectorStart = 350, sectorEnd = 40

			if ((bearing >= sectorStart) && (bearing <= sectorEnd)) 
			{ 
				contained = true; 
			}

			return contained;
		}

		private int BringBearingIntoRange(int bearing)
		{
			while (bearing < 0)
			{
				bearing += 360;
			}

			while (bearing > 359)
			{
				bearing -= 360;
			}

			return bearing;
		}

		/// <summary>
		/// Walks both ways from the bearing to the first sector whose state differs; returns false
		/// when all 360 sectors share the bearing's state.
		/// </summary>
		private bool GetSectorForBearing(bool[] freeSector, int bearing, out int sectorStart, out int sectorEnd)
		{
			//given a bearing find the empty (or labelled) sector within which it lies (if any)

			//so just starting at the bearing move around both ways until we find a wall

			sectorStart = 0;

			sectorEnd = 0;

			int tempBearing;

			int i;

			bool sectorFound = false;
			bool endSectorFound = false;

			tempBearing = bearing - 1;

			if (tempBearing < 0) tempBearing += 360;

			for (i = 0; i < 360; i++)
			{
				if (freeSector[tempBearing] != freeSector[bearing])
				{
					//edge found
					sectorStart = tempBearing + 1;
					if (sectorStart == 360) sectorStart = 0;
					sectorFound = true;
					break;
				}

				tempBearing--;
				if (tempBearing < 0) tempBearing += 360;
			}

			tempBearing = bearing + 1;

			if (tempBearing >= 360) tempBearing -= 360;

			for (i = 0; i < 360; i++)
			{
				if (freeSector[tempBearing] != freeSector[bearing])
				{
					//edge found
					sectorEnd = tempBearing - 1;
					if (sectorEnd < 0) sectorEnd += 360;
					endSectorFound = true;
					break;
				}

				tempBearing++;
				if (tempBearing >= 360) tempBearing -= 360;
			}

			if (sectorFound && endSectorFound) return true;

			return false;
		}

		/// <summary>
		/// Writes, for each card whose atom has a polyhedron, the z distance from the atom to its
		/// highest bonded neighbour into the mapped label buffer; the buffer must hold one label
		/// per card in the same order, since count advances for every card.
		/// </summary>
		private void UpdateDepthRadiiForPolyhedralLabels(List<CMGraphicsAtomLabelCard> labelCards, CMStructure structure, CMGraphicsAtomLabelBuffers buffers)
		{
			gl.BindBuffer(gl.GL_ARRAY_BUFFER, buffers.DataBufferTwo);
			IntPtr data = gl.MapBuffer(gl.GL_ARRAY_BUFFER, gl.GL_READ_WRITE);

			unsafe
			{
				CMGraphicsAtomLabel* atomLabels = (CMGraphicsAtomLabel*)data;

				int count = 0;

				foreach (CMGraphicsAtomLabelCard card in labelCards)
				{
					CMAtom atom = card.Atom;

					if (CMGraphicsPolyhedraManager.PolyStyleHasPoly(atom.PolyStyle))
					{
						// With no bonded neighbours maxZ stays at double.MinValue and the stored
						// radius becomes very large.
						double maxZ = double.MinValue;

						List<CMAtom> bondedNeighbours = structure.BondedNeighbours(atom);

						foreach (CMAtom bondedNeighbour in bondedNeighbours)
						{
							if (bondedNeighbour.OrthoCoordinates.Z > maxZ)
							{
								maxZ = bondedNeighbour.OrthoCoordinates.Z;
							}
						}

						double test = Math.Abs(maxZ - atom.OrthoCoordinates.Z);

						atomLabels[count].radius = (float)test;
					}

					count++;
				}
			}

			gl.UnmapBuffer(gl.GL_ARRAY_BUFFER);
		}

		public string ShaderForSphereStyle(CMSphereStyle sphereStyle)
		{
			if (AtomShaders.ContainsKey(sphereStyle))
			{
				return AtomShaders[sphereStyle].Name;
			}

			return null;
		}

		public string ShaderForEllipsoidStyle(CMEllipsoidStyle ellipsoidStyle)
		{
			if (EllipsoidShaders.ContainsKey(ellipsoidStyle))
			{
				return EllipsoidShaders[ellipsoidStyle].Name;
			}
			return null;
		}

		/// <summary>
		/// Creates and deletes a feedback object and two buffers holding one atom each; only an
		/// OpenGLException thrown along the way is caught, and the shown code returns false either
		/// way.
		/// </summary>
		public static bool RunTransformFeedbackTest(CMGraphicsEngine graphicsEngine)
		{
			bool success = false;

			try
			{
				//this test is to see if transform feedback works or not

				uint[] transformFeedbacks = new uint[1];
				gl.GenTransformFeedbacks(1, transformFeedbacks);

				gl.BindTransformFeedback(gl.GL_TRANSFORM_FEEDBACK, transformFeedbacks[0]);

				//The buffers are used to store transformed values
				uint[] atomBuffers = new uint[2];
				gl.GenBuffers(2, atomBuffers);

				CMGraphicsAtom atom = new CMGraphicsAtom();
				atom.locationX = 0.5f;
				atom.locationY = 0.5f;
				atom.locationZ = 0.5f;

				IntPtr ptr = Marshal.AllocHGlobal(CMGraphicsAtom.Size);

				Marshal.StructureToPtr(atom, ptr, false);		//system function

				gl.BindBuffer(gl.GL_ARRAY_BUFFER, atomBuffers[0]);
				gl.BufferData(gl.GL_ARRAY_BUFFER, CMGraphicsAtom.Size, ptr, gl.GL_STATIC_COPY);

				gl.BindBuffer(gl.GL_ARRAY_BUFFER, atomBuffers[1]);
				gl.BufferData(gl.GL_ARRAY_BUFFER, CMGraphicsAtom.Size, ptr, gl.GL_STATIC_COPY);

				Marshal.FreeHGlobal(ptr);

				gl.BindTransformFeedback(gl.GL_TRANSFORM_FEEDBACK, 0);

				gl.DeleteTransformFeedbacks(1, transformFeedbacks);
				gl.DeleteBuffers(2, atomBuffers);
			}
			catch (OpenGLException)
			{
				success = false;
			}

			return success;
		}
	}
}
