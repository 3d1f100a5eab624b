/*
 * Models atomic thermal displacement either as one isotropic U value or as a full 3×3 Uij tensor,
 * and also holds the rendering settings for a 3D plot. CMThermalEllipsoid stores UIso, converts
 * between U and B with the factor 8π², blends two ellipsoids by weight, and turns UIso into a
 * scaled axis matrix. CMThermalEllipsoidUij keeps UIso in step with its tensor and builds the axis
 * matrix from the tensor's eigenvalues and eigenvectors. Both PrincipalAxes versions take a direct
 * and a reciprocal cell matrix plus a scale factor, which can come from
 * CriticalValueForProbability, and return identity when the direct matrix cannot be inverted.
 * CMPlotSpecs is a settings bag with lighting, background, depth and stereo defaults, and it
 * derives its highlight colour lazily from whichever background is in use.
 */
namespace AlreDor.Model
{
	using System;
	using System.Globalization;
	
	using CMUtils.Internal;
	using CMUtils;
	using Utils;
	
	//====================================================================================================
	// CMThermalEllipsoid
	//====================================================================================================
	public class CMThermalEllipsoid : ICloneable
	{
		
		/// <summary>
		/// 8π², about 78.957; B = 8π²·U, so this one constant converts in both directions between B
		/// and U.
		/// </summary>
		private const	double	EightPiSquared		= 8.0*Math.PI*Math.PI;
		
		/// <summary>
		/// Pairs a probability with the table value that CriticalValueForProbability returns for
		/// it.
		/// </summary>
		private struct CriticalProbabilityRec
		{
			public  double	Prob { get; private set; }
			public  double	C { get; private set; }
			
			public CriticalProbabilityRec(double p, double c) : this()
			{ Prob = p; C = c;     }
		}
		/// <summary>
		/// Rows ascend in probability, in steps of 0.01 up to 0.99 and in finer steps above that;
		/// the lookup scans every row, so it does not depend on this order.
		/// </summary>
		private	static readonly	CriticalProbabilityRec[]	gCriticalProbabilityRec = {
			new CriticalProbabilityRec(0.01000, 0.3389),    new CriticalProbabilityRec(0.02000, 0.4299),
			new CriticalProbabilityRec(0.03000, 0.4951),    new CriticalProbabilityRec(0.04000, 0.5479),
			new CriticalProbabilityRec(0.05000, 0.5932),    new CriticalProbabilityRec(0.06000, 0.6334),
			new CriticalProbabilityRec(0.07000, 0.6699),    new CriticalProbabilityRec(0.08000, 0.7035),
			new CriticalProbabilityRec(0.09000, 0.7349),    new CriticalProbabilityRec(0.10000, 0.7644),
			new CriticalProbabilityRec(0.11000, 0.7924),    new CriticalProbabilityRec(0.12000, 0.8192),
			new CriticalProbabilityRec(0.13000, 0.8447),    new CriticalProbabilityRec(0.14000, 0.8694),
			new CriticalProbabilityRec(0.15000, 0.8932),    new CriticalProbabilityRec(0.16000, 0.9162),
			new CriticalProbabilityRec(0.17000, 0.9386),    new CriticalProbabilityRec(0.18000, 0.9605),
			new CriticalProbabilityRec(0.19000, 0.9818),    new CriticalProbabilityRec(0.20000, 1.0026),
			new CriticalProbabilityRec(0.21000, 1.0230),    new CriticalProbabilityRec(0.22000, 1.0430),
			new CriticalProbabilityRec(0.23000, 1.0627),    new CriticalProbabilityRec(0.24000, 1.0821),
			new CriticalProbabilityRec(0.25000, 1.1012),    new CriticalProbabilityRec(0.26000, 1.1200),
			new CriticalProbabilityRec(0.27000, 1.1386),    new CriticalProbabilityRec(0.28000, 1.1570),
			new CriticalProbabilityRec(0.29000, 1.1751),    new CriticalProbabilityRec(0.30000, 1.1932),
			new CriticalProbabilityRec(0.31000, 1.2110),    new CriticalProbabilityRec(0.32000, 1.2288),
			new CriticalProbabilityRec(0.33000, 1.2464),    new CriticalProbabilityRec(0.34000, 1.2638),
			new CriticalProbabilityRec(0.35000, 1.2812),    new CriticalProbabilityRec(0.36000, 1.2985),
			new CriticalProbabilityRec(0.37000, 1.3158),    new CriticalProbabilityRec(0.38000, 1.3330),
			new CriticalProbabilityRec(0.39000, 1.3501),    new CriticalProbabilityRec(0.40000, 1.3672),
			new CriticalProbabilityRec(0.41000, 1.3842),    new CriticalProbabilityRec(0.42000, 1.4013),
			new CriticalProbabilityRec(0.43000, 1.4183),    new CriticalProbabilityRec(0.44000, 1.4354),
			new CriticalProbabilityRec(0.45000, 1.4524),    new CriticalProbabilityRec(0.46000, 1.4695),
			new CriticalProbabilityRec(0.47000, 1.4866),    new CriticalProbabilityRec(0.48000, 1.5037),
			new CriticalProbabilityRec(0.49000, 1.5209),    new CriticalProbabilityRec(0.50000, 1.5382),
			new CriticalProbabilityRec(0.51000, 1.5555),    new CriticalProbabilityRec(0.52000, 1.5729),
			new CriticalProbabilityRec(0.53000, 1.5904),    new CriticalProbabilityRec(0.54000, 1.6080),
			new CriticalProbabilityRec(0.55000, 1.6257),    new CriticalProbabilityRec(0.56000, 1.6436),
			new CriticalProbabilityRec(0.57000, 1.6616),    new CriticalProbabilityRec(0.58000, 1.6797),
			new CriticalProbabilityRec(0.59000, 1.6980),    new CriticalProbabilityRec(0.60000, 1.7164),
			new CriticalProbabilityRec(0.61000, 1.7351),    new CriticalProbabilityRec(0.62000, 1.7540),
			new CriticalProbabilityRec(0.63000, 1.7730),    new CriticalProbabilityRec(0.64000, 1.7924),
			new CriticalProbabilityRec(0.65000, 1.8119),    new CriticalProbabilityRec(0.66000, 1.8318),
			new CriticalProbabilityRec(0.67000, 1.8519),    new CriticalProbabilityRec(0.68000, 1.8724),
			new CriticalProbabilityRec(0.69000, 1.8932),    new CriticalProbabilityRec(0.70000, 1.9144),
			new CriticalProbabilityRec(0.71000, 1.9360),    new CriticalProbabilityRec(0.72000, 1.9580),
			new CriticalProbabilityRec(0.73000, 1.9804),    new CriticalProbabilityRec(0.74000, 2.0034),
			new CriticalProbabilityRec(0.75000, 2.0269),    new CriticalProbabilityRec(0.76000, 2.0510),
			new CriticalProbabilityRec(0.77000, 2.0757),    new CriticalProbabilityRec(0.78000, 2.1012),
			new CriticalProbabilityRec(0.79000, 2.1274),    new CriticalProbabilityRec(0.80000, 2.1544),
			new CriticalProbabilityRec(0.81000, 2.1824),    new CriticalProbabilityRec(0.82000, 2.2114),
			new CriticalProbabilityRec(0.83000, 2.2416),    new CriticalProbabilityRec(0.84000, 2.2730),
			new CriticalProbabilityRec(0.85000, 2.3059),    new CriticalProbabilityRec(0.86000, 2.3404),
			new CriticalProbabilityRec(0.87000, 2.3767),    new CriticalProbabilityRec(0.88000, 2.4153),
			new CriticalProbabilityRec(0.89000, 2.4563),    new CriticalProbabilityRec(0.90000, 2.5003),
			new CriticalProbabilityRec(0.91000, 2.5478),    new CriticalProbabilityRec(0.92000, 2.5997),
			new CriticalProbabilityRec(0.93000, 2.6571),    new CriticalProbabilityRec(0.94000, 2.7216),
			new CriticalProbabilityRec(0.95000, 2.7955),    new CriticalProbabilityRec(0.96000, 2.8829),
			new CriticalProbabilityRec(0.97000, 2.9912),    new CriticalProbabilityRec(0.98000, 3.1365),
			new CriticalProbabilityRec(0.99000, 3.3682),    new CriticalProbabilityRec(0.99100, 3.4019),
			new CriticalProbabilityRec(0.99200, 3.4390),    new CriticalProbabilityRec(0.99300, 3.4806),
			new CriticalProbabilityRec(0.99400, 3.5280),    new CriticalProbabilityRec(0.99500, 3.5830),
			new CriticalProbabilityRec(0.99600, 3.6492),    new CriticalProbabilityRec(0.99700, 3.7325),
			new CriticalProbabilityRec(0.99800, 3.8465),    new CriticalProbabilityRec(0.99900, 4.0331),
			new CriticalProbabilityRec(0.99910, 4.0607),    new CriticalProbabilityRec(0.99920, 4.0912),
			new CriticalProbabilityRec(0.99930, 4.1256),    new CriticalProbabilityRec(0.99940, 4.1648),
			new CriticalProbabilityRec(0.99950, 4.2107),    new CriticalProbabilityRec(0.99960, 4.2661),
			new CriticalProbabilityRec(0.99970, 4.3365),    new CriticalProbabilityRec(0.99980, 4.4335),
			new CriticalProbabilityRec(0.99990, 4.5943),    new CriticalProbabilityRec(0.99999, 5.0894),
			new CriticalProbabilityRec(0.999999, 5.5376),   new CriticalProbabilityRec(0.9999999, 5.9503) };
		
		/// <summary>
		/// Isotropic displacement U; in the Uij subclass the constructors and the component setters
		/// recompute it from the tensor.
		/// </summary>
		public	double	UIso	{ get; set; }
		
		/// <summary>
		/// True for instances of either named anisotropic type, including their subclasses; a plain
		/// CMThermalEllipsoid reports false.
		/// </summary>
		public bool IsAnisotropic { get { return (this is CMAnisotropicThermalEllipsoid) || (this is CMThermalEllipsoidUij); } }
		
		//----------------------------------------------------------------------------------
		protected CMThermalEllipsoid() 
		{
		}
		
		/// <summary>
		/// The constructor is protected, so outside the class hierarchy these factories are the
		/// only way to get a plain isotropic instance.
		/// </summary>
		public static CMThermalEllipsoid CreateUIso(double uIso)
		{
			return new CMThermalEllipsoid() { UIso = uIso };
		}
		
		public static CMThermalEllipsoid CreateBIso(double bIso)
		{
			// Example: bIso 1.0 gives UIso 1.0 / 78.957 ≈ 0.01267.
			return new CMThermalEllipsoid() { UIso = bIso / EightPiSquared };
		}
		
		/// <summary>
		/// Blends two values with weight xA for A and 1 − xA for B; only UIso is combined, so a Uij
		/// input contributes just its equivalent UIso and the result is always isotropic.
		/// </summary>
		public static CMThermalEllipsoid	Create(CMThermalEllipsoid ellipsoidA, CMThermalEllipsoid ellipsoidB, double xA)
		{
			if ((ellipsoidA != null) && (ellipsoidB != null))
			{
				double	xB = 1.0 - xA;
				// Example: xA 0.25, A.UIso 0.02 and B.UIso 0.04 give 0.005 + 0.03 = 0.035; xA is
				// not clamped, so values outside 0..1 extrapolate.
				return new CMThermalEllipsoid() { UIso = xA*ellipsoidA.UIso + xB*ellipsoidB.UIso };
			}
			
			// If either input is null, the result is null rather than a partial blend.
			return null;
		}
		
		//======================================================================
		// Scaling Factor
		//======================================================================
		public double TemperatureFactor(int h, int k, int l, double dSpacing) 
		{
			// Converts U to B, then returns exp(−B/(4d²)); only UIso and dSpacing affect the
			// result. Example: UIso 0.01 gives B ≈ 0.7896, and d = 1.0 gives exp(−0.1974) ≈ 0.821.
			double	b = EightPiSquared*UIso;
			return Math.Exp(b*-0.25/(dSpacing*dSpacing));
		}
		
		
		//----------------------------------------------------------------------------------
		public virtual object Clone()
		{
			// This is a member-wise copy; a Uij clone gets its own copy of the UAni matrix.
			var clone = this.MemberwiseClone();
			// A plain instance needs nothing more than the shallow copy, because its only state is
			// the double UIso; a Uij clone whose UAni is null keeps null.
			var uij = clone as CMThermalEllipsoidUij;
			if ((uij != null) && (uij.UAni != null)) uij.UAni = uij.UAni.Clone();
			return clone;
		}
		
		//----------------------------------------------------------------------------------
		public virtual CMMatrix	PrincipalAxes(CMMatrix directMat, CMMatrix recipMat, double cFactor)
		{
			// Starts as identity, so identity is what comes back when directMat cannot be
			// inverted.
			CMMatrix	combinedMat = CMMatrixMath.Identity()
				, invDirectMat
				, transInvDirectMat;
			
			if (CMMatrixMath.Invert(directMat, out invDirectMat))
			{
				var UMat	= new CMMatrix();
				// A sphere: every axis has length cFactor·√UIso. Example: UIso 0.04 and cFactor
				// 1.5382 give 1.5382·0.2 ≈ 0.3076 on the diagonal. A negative UIso makes Math.Sqrt
				// return NaN.
				UMat[0, 0] = UMat[1, 1] = UMat[2, 2] = cFactor*Math.Sqrt(UIso);
				transInvDirectMat	= CMMatrixMath.Transpose(invDirectMat);
				// Scales the transposed inverse of the direct matrix by that length; the Uij
				// override returns its result in the same form.
				combinedMat			= CMMatrixMath.MultiplyMatrix(UMat, transInvDirectMat);
			}
			
			return combinedMat;
		}
		
		//----------------------------------------------------------------------------------
		public virtual void	Scale(double factor)
		{
			// Only UIso changes; in CMThermalEllipsoidUij the UAni tensor is left as it is, and
			// the next component setter recomputes UIso from that tensor.
			UIso *= factor;
		}
		
		//----------------------------------------------------------------------------------
		public double BIso()
		{
			// Inverse of CreateBIso, so CreateBIso(b).BIso() returns b up to rounding.
			return UIso * EightPiSquared;
		}
		
		//----------------------------------------------------------------------------------
		public static double CriticalValueForProbability(double prob)
		{
			// Stays the result only when no row beats the starting minimum, which happens just for
			// NaN input, because every comparison with NaN is false.
			double				c = 0.0;
			
			// Clamps to 0..1, so prob 1.2 maps to the 0.9999999 row (5.9503) and −1 maps to the
			// 0.01 row (0.3389).
			if (prob < 0.0) prob = 0.0;
			else
			if (prob > 1.0) prob = 1.0;
			
			// The starting minimum is larger than any possible distance, since both prob and every
			// table probability lie in 0..1.
			double	difference ,
					min = 999.99;
			for (short i = 0; i < gCriticalProbabilityRec.Length; i++)
			{
				difference = Math.Abs(prob - gCriticalProbabilityRec[i].Prob);
				// Strict less-than keeps the earlier row when two rows are equally near. Example:
				// 0.503 is nearest to 0.50 and gives 1.5382; no interpolation is done.
				if (difference < min)
				{
					min = difference;
					c = gCriticalProbabilityRec[i].C;
				}
			}
			
			return c;
		}
	}

	//====================================================================================================
	// CMThermalEllipsoidUij
	//====================================================================================================
	public class CMThermalEllipsoidUij : CMThermalEllipsoid
	{
		/// <summary>
		/// The full anisotropic tensor; the constructor that takes a matrix stores the caller's
		/// object itself, so edits made later through either reference change both, but only the
		/// component setters refresh UIso.
		/// </summary>
		public	CMMatrix	UAni { get; set; }
		
		/// <summary>
		/// Every component setter recomputes UIso, so UIso always tracks the tensor's mean
		/// eigenvalue. U4, U5 and U6 write both the upper triangle and its lower mirror, so the
		/// tensor stays symmetric.
		/// </summary>
		public double U1 { get { return UAni.Matrix[0, 0]; } set { UAni.Matrix[0, 0] = value; UIso = UIsoEquivalent(); } }
		public double U2 { get { return UAni.Matrix[1, 1]; } set { UAni.Matrix[1, 1] = value; UIso = UIsoEquivalent(); } }
		public double U3 { get { return UAni.Matrix[2, 2]; } set { UAni.Matrix[2, 2] = value; UIso = UIsoEquivalent(); } }
		public double U4 { get { return UAni.Matrix[1, 2]; } set { UAni.Matrix[1, 2] = UAni.Matrix[2, 1] = value; UIso = UIsoEquivalent(); } }
		public double U5 { get { return UAni.Matrix[0, 2]; } set { UAni.Matrix[0, 2] = UAni.Matrix[2, 0] = value; UIso = UIsoEquivalent(); } }
		public double U6 { get { return UAni.Matrix[0, 1]; } set { UAni.Matrix[0, 1] = UAni.Matrix[1, 0] = value; UIso = UIsoEquivalent(); } }
		
		//----------------------------------------------------------------------------------
		public CMThermalEllipsoidUij()
		{
			// The identity tensor has eigenvalues 1, 1 and 1, so UIso starts at 1.0.
			UAni	= CMMatrixMath.Identity();
			UIso	= UIsoEquivalent();
		}
		
		//----------------------------------------------------------------------------------
		public CMThermalEllipsoidUij(CMMatrix uij)
		{
			UAni	= uij;
			UIso	= UIsoEquivalent();
		}
		
		//----------------------------------------------------------------------------------
		private double UIsoEquivalent()
		{
			// Copies the tensor into a separate array, so DiagonalizeTensor works on that array
			// rather than on UAni.Matrix.
			var A		= new double[3, 3];
			for (int j = 0; j < 3; j++) for (int i = 0; i < 3; i++) A[j, i] = UAni.Matrix[j, i];
			var eigVal	= new double[3];
			var eigVec	= new double[3, 3];
			// The mean of the eigenvalues equals trace/3; e.g. a diagonal of 0.01, 0.02 and 0.03
			// gives 0.02, whatever the off-diagonal terms are.
			CMVectorMath.DiagonalizeTensor(A, eigVal, eigVec);
			
			// Calculate equivalent isotropic U as average of the Eigenvalues of the anisotropic tensor...
			return (eigVal[0] + eigVal[1] + eigVal[2])/3.0;
		}
		
		//----------------------------------------------------------------------------------
		public override	CMMatrix PrincipalAxes(CMMatrix directMat, CMMatrix recipMat, double cFactor)
		{
			CMMatrix	combinedMat = CMMatrixMath.Identity()
				,		invDirectMat
				,		RT
				,		invRT
				,		transInvRT
				,		transInvDirectMat
				,		U
				,		eigVec;
			
			// invDirectMat first receives the inverse of recipMat. It feeds the products just
			// below and is overwritten later with the inverse of directMat, so these steps must
			// stay before that second Invert.
			CMMatrixMath.Invert(recipMat, out invDirectMat);
			RT			= CMMatrixMath.Transpose(recipMat);
			CMMatrixMath.Invert(RT, out invRT);
			transInvRT	= CMMatrixMath.MultiplyMatrix(UAni, invDirectMat);
			// U = (recipMatᵀ)⁻¹ · UAni · recipMat⁻¹, the matrix whose eigenvalues and eigenvectors
			// set the axes.
			U			= CMMatrixMath.MultiplyMatrix(invRT, transInvRT);
			
			// Diagonalizes a clone, so U itself is not passed to DiagonalizeTensor.
			var UValues = U.Clone();
			
			var eigVals = new double[3];
			// DiagonalizeTensor fills this matrix with the eigenvectors; the loop below reads
			// column j as the eigenvector for eigenvalue j.
			eigVec		= CMMatrixMath.Identity();
			
			CMVectorMath.DiagonalizeTensor(UValues.Matrix, eigVals, eigVec.Matrix);
			CMVector	eigV = new CMVector(eigVals[0], eigVals[1], eigVals[2]);
			
			// A non-positive eigenvalue has no real square root, so the tensor is replaced by a
			// sphere. Its radius comes from UIso, or from 0.1 when UIso is not positive, its axes
			// are the identity, and a warning with the tensor and its eigenvalues is logged.
			if ((eigV.U <= 0.0) || (eigV.V <= 0.0) || (eigV.W <= 0.0))
			{
				Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "WARNING! Invalid thermal ellipsoid tensor:\n{0}\nEigenvalues must all be positive and non-zero! ({1:F5} {2:F5} {3:F5})\n",
											UAni.ToString(), eigV.U, eigV.V, eigV.W);
				
				double	v = UIso;
				if (v <= 0.0) v = 0.1;			// fake value...
				eigV	= new CMVector(v, v, v);
				eigVec	= CMMatrixMath.Identity();
			}
			
			if (CMMatrixMath.Invert(directMat, out invDirectMat))
			{
				var	m = new CMMatrix();
				for (int j = 0; j < 3; j++)
				{
					for (int i = 0; i < 3; i++)
					{
						// Row j is eigenvector j (column j of eigVec) scaled by cFactor·√λj.
						// Example: λ 0.04 with cFactor 1.5382 gives a row of length about 0.3076
						// when the eigenvector has unit length.
						m[j, i] = cFactor * Math.Sqrt(eigV[j]) * eigVec[i, j];
					}
				}
				transInvDirectMat	= CMMatrixMath.Transpose(invDirectMat);
				// This is the same final step as in the base class; if directMat cannot be
				// inverted, the starting identity is returned even though the eigen work has
				// already run.
				combinedMat			= CMMatrixMath.MultiplyMatrix(m, transInvDirectMat);
			}
			
			return combinedMat;
		}
	}
	
	//====================================================================================================
	// CMPlotSpecs
	//====================================================================================================
	public class CMPlotSpecs : CMIClone<CMPlotSpecs>
	{
		/// <summary>
		/// A fixed 24-entry array created with each instance; the constructor does not fill it.
		/// </summary>
		public	float[]		DepthProfile		= new float[24];
		
		public bool				ShowGrid						{ get; set; }
		
		public	double			Scale							{ get; set; }
		public	int				NumMinorTicks					{ get; set; }
		public	float			TickLabelInterval				{ get; set; }
		
		public	CMVector		LightDirection1					{ get; set; }
		public	CMVector		LightDirection2					{ get; set; }
		public	CMVector		LightDirection3					{ get; set; }
		public	CMVector		LightDirection4					{ get; set; }
		public	double			PointIntensity1					{ get; set; }
		public	double			PointIntensity2					{ get; set; }
		public	double			PointIntensity3					{ get; set; }
		public	double			PointIntensity4					{ get; set; }
		public	bool			UseSpotlight1					{ get; set; }
		public	bool			UseSpotlight2					{ get; set; }
		public	bool			UseSpotlight3					{ get; set; }
		public	bool			UseSpotlight4					{ get; set; }
		public	bool			UseAmbientLighting				{ get; set; }
		public	double			AmbientIntensity				{ get; set; }
		public	bool			UseBackGradient					{ get; set; }
		public	CMGradient		BackGradient					{ get; set; }
		public	CMColor			BackColor						{ get; set; }
		public	CMImage			BackPicture						{ get; set; }
		public	CMBackPictureLayout
								BackPictureLayout				{ get; set; }
		/// <summary>
		/// Null means the highlight has not been computed yet.
		/// </summary>
		private	CMColor			_HiliteColor					= null;
		/// <summary>
		/// Computed on first read and then cached; changing BackColor, BackGradient,
		/// UseBackGradient or BackPicture afterwards does not refresh it until CalculateHiliteColor
		/// is called again.
		/// </summary>
		public  CMColor			HiliteColor	{
													get {
															if (_HiliteColor == null) CalculateHiliteColor();
															return _HiliteColor;
														}
												} 
		public	bool			UseDepthFading					{ get; set; }
		public	double			DepthOpacityLower				{ get; set; }
		public	double			DepthOpacityUpper				{ get; set; }
		public	double			DepthBaseLower					{ get; set; }
		public	double			DepthBaseUpper					{ get; set; }
		public	double			DepthPlateauLower				{ get; set; }
		public	double			DepthPlateauUpper				{ get; set; }
		public	bool			UsePerspective					{ get; set; }
		public	double			ViewDistance					{ get; set; }
		public	bool			AutoCalculateViewDistance		{ get; set; }
		public	CMStereoMode	StereoMode						{ get; set; }
		public	bool			UseStereo						{ get; set; }
		public	bool			UseRedBlueGreyscale				{ get; set; }
		public	double			StereoSeparation				{ get; set; }
		public	double			StereoStandout					{ get; set; }
		public	double			StereoRotation					{ get; set; }
		public	GlmNet.mat4		ProjectionMatrix				{ get; set; }
		public	GlmNet.mat4		RotationMatrix					{ get; set; }
		/// <summary>
		/// Four flags, all set to true by the constructor.
		/// </summary>
		public bool[]			ColorMask						= new bool[4];
		public bool				Transparent						{ get; set; }
		
		//----------------------------------------------------------------------------------
		public CMPlotSpecs()
		{
			// Spotlights 1 and 2 start on; spotlights 3 and 4 start off, but their directions and
			// intensities are preset so they can simply be switched on.
			UseSpotlight1		= true;
			LightDirection1		= new CMVector(-1.0, 1.0, 1.0);
			PointIntensity1		= 1.0;
			
			UseSpotlight2		= true;
			LightDirection2		= new CMVector(1.0, -1.0, 1.0);
			PointIntensity2		= 0.3;
			
			UseSpotlight3		= false;
			LightDirection3		= new CMVector(-1.0, -1.0, -1.69);
			PointIntensity3		= 0.5;
			
			UseSpotlight4		= false;
			LightDirection4		= new CMVector(1.0, 1.0, -1.69);
			PointIntensity4		= 0.5;
			
			AmbientIntensity	= 1.0;
			UseAmbientLighting	= true;
			
			// An opaque black solid background; the gradient is filled in but stays unused because
			// UseBackGradient is false.
			BackColor = new CMColor(0.0, 0.0, 0.0, 1.0);
			BackGradient = new CMGradient(new CMColor(0.10196078431372549, 0.0, 0.1803921568627451, 1.0),
										  new CMColor(0.09411764705882353, 0.0, 0.00392156862745098, 1.0), 1.0, 0.0, CMGradientStyle.kGradientDiagLeft);

			StereoMode			= CMStereoMode.kStereoModeRedBlue;
			UseRedBlueGreyscale	= false;
			
			UseBackGradient		= false;
			BackPicture			= null;
			BackPictureLayout	= CMBackPictureLayout.kBackPictureLayoutFill;
			
			ColorMask[0]		= ColorMask[1] = ColorMask[2] = ColorMask[3] = true;
			
			// Members not set here keep their type defaults, e.g. UseStereo, UsePerspective,
			// UseDepthFading and ShowGrid are false, and the numeric depth and stereo values are
			// 0.
			Scale				= 50.0;
			AutoCalculateViewDistance	= true;
		}
		
		//----------------------------------------------------------------------------------
		private void DefaultValues()
		{
		}
		
		//----------------------------------------------------------------------------------
		public CMColor	GradientStartColor()
		{
			// Falls back to opaque 0.7 grey when there is no gradient; each call returns a new
			// object.
			if (BackGradient == null) return new CMColor(0.7, 0.7, 0.7, 1.0);
			
			return BackGradient.StartColor;
		}
		
		//----------------------------------------------------------------------------------
		public CMColor	GradientStopColor()
		{
			if (BackGradient == null) return new CMColor(0.7, 0.7, 0.7, 1.0);
			
			return BackGradient.StopColor;
		}
		
		//----------------------------------------------------------------------------------
		public void CalculateHiliteColor()
		{
			CMColor	c;
			CMColor result = null;
			
			// Priority order: a loaded background picture wins even without any flag set, then the
			// gradient but only when UseBackGradient is on, then BackColor.
			if ((BackPicture != null) && (BackPicture.Image != null))
			{
				c = AverageColor(BackPicture.Image);
			}
			else
			{
				if (UseBackGradient && (BackGradient != null))
				{
					c = BackGradient.AverageColor();
				}
				else
				{
					c = BackColor;
				}
			}
			
			double	greyScale = c.ToGrayscale();
			// A grey level above 0.5 picks opaque black and anything else picks opaque white, so a
			// light background gets a dark highlight and a dark background a light one.
			if (greyScale > 0.5)
				result = new CMColor(0.0, 0.0, 0.0, 1.0);
			else
				result = new CMColor(1.0, 1.0, 1.0, 1.0);
			
			_HiliteColor = result;
		}
		
		//----------------------------------------------------------------------------------
		public bool				UseRedBlueStereo()
		{
			// Both conditions are needed: choosing red/blue mode has no effect while UseStereo is
			// false.
			return UseStereo && (StereoMode == CMStereoMode.kStereoModeRedBlue);
		}
		
		//----------------------------------------------------------------------------------
		public CMPlotSpecs Clone()
		{
			// The copy is built by AutoMapper's static Mapper, so which members are copied, and
			// how deeply, follows its configured map rather than any code here.
			return AutoMapper.Mapper.Map<CMPlotSpecs>(this);
		}
		
		//
		// PRIVATE...
		//
		
		//----------------------------------------------------------------------------------
		private CMColor AverageColor(System.Drawing.Bitmap bmp)
		{
			int width	= bmp.Width;
			int height	= bmp.Height;
			// The divisor is the pixel count computed in long, so width·height cannot overflow
			// int; the integer division truncates.
			Func<long, int>	div = (long c) => (int)(c / ((long)width*height));
			
			// The sums are long because an int channel sum would overflow beyond about 8.4 million
			// fully bright pixels (int.MaxValue / 255).
			long	r = 0, g = 0, b = 0, a = 0;
			
			for (int x = 0; x < width; x++)
			{
				for (int y = 0; y < height; y++)
				{
					System.Drawing.Color clr = bmp.GetPixel(x, y);
					r += clr.R;
					g += clr.G;
					b += clr.B;
					a += clr.A;
				}
			}
			
			r = div(r);
			g = div(g);
			b = div(b);
			a = div(a);
			
			// Each average is at most 255, so the byte casts lose nothing. Example: two pixels
			// with R of 255 and 0 give 255 / 2 = 127.
			return new CMColor((byte)r, (byte)g, (byte)b, (byte)a);
		}
	}
}
