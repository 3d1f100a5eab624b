/*
 * Holds a mutable three-component vector of any element type T, stored in one three-slot array.
 * Several sets of named properties and an integer indexer all read and write the same three slots.
 * Subtraction and cross product resolve T's arithmetic at run time through dynamic. DeepClone
 * builds a fresh instance slot by slot through the indexer.
 */
namespace CMUtils.Internal {
	[System.Serializable]
	public class CDVectorRec<T> {
		/// <summary>
		/// Both constructors make this exactly three long, which the indexer bounds and the
		/// DeepClone loop rely on.
		/// </summary>
		private T[] Columns;

		// For a class constructor with params:
		public CDVectorRec( T x, T y, T z) {
			Columns = new T[3];
			Columns[0] = x;
			Columns[1] = y;
			Columns[2] = z;
			}
		// For structure constructors:
		public CDVectorRec() {
			Columns = new T[3];
			}
		/// <summary>
		/// X1, X, U and H all map to slot 0, so setting any one changes the others; the same holds
		/// for slots 1 and 2.
		/// </summary>
		public T X1 { get { return Columns[0]; } set { Columns[0] = value;} }
		public T X2 { get { return Columns[1]; } set { Columns[1] = value;} }
		public T X3 { get { return Columns[2]; } set { Columns[2] = value;} }

		public T X { get { return Columns[0]; } set { Columns[0] = value;} }
		public T Y { get { return Columns[1]; } set { Columns[1] = value;} }
		public T Z { get { return Columns[2]; } set { Columns[2] = value;} }

		public T U { get { return Columns[0]; } set { Columns[0] = value;} }
		public T V { get { return Columns[1]; } set { Columns[1] = value;} }
		public T W { get { return Columns[2]; } set { Columns[2] = value;} }

		public T H { get { return Columns[0]; } set { Columns[0] = value;} }
		public T K { get { return Columns[1]; } set { Columns[1] = value;} }
		public T L { get { return Columns[2]; } set { Columns[2] = value;} }

		// By convienence, just overload the subtration operator for vectors
		public static CDVectorRec<T> operator -( CDVectorRec<T> v1 ,
			CDVectorRec<T> v2 ) {
			// Operators are bound at run time, so a T without a matching operator, or whose result
			// does not convert to T in the constructor call, fails only when this executes.
			dynamic x = ( dynamic ) v1.Columns[0] - ( dynamic ) v2.Columns[0] ;
			dynamic y = ( dynamic ) v1.Columns[1] - ( dynamic ) v2.Columns[1] ;
			dynamic z = ( dynamic ) v1.Columns[2] - ( dynamic ) v2.Columns[2] ;
			return new CDVectorRec<T>(x, y, z) ;
			}

		// Cross product
		public static CDVectorRec<T> operator *( CDVectorRec<T> v1 ,
			CDVectorRec<T> v2 ) {
			// For example, (1,0,0) * (0,1,0) gives x = 0*0-0*1 = 0, y = 0*0-1*0 = 0, z = 1*1-0*0 =
			// 1, so (0,0,1).
			dynamic x = ( dynamic ) v1.Columns[1] * ( dynamic ) v2.Columns[2] - ( dynamic ) v1.Columns[2] * ( dynamic ) v2.Columns[1] ;
			dynamic y = ( dynamic ) v1.Columns[2] * ( dynamic ) v2.Columns[0] - ( dynamic ) v1.Columns[0] * ( dynamic ) v2.Columns[2] ;
			dynamic z = ( dynamic ) v1.Columns[0] * ( dynamic ) v2.Columns[1] - ( dynamic ) v1.Columns[1] * ( dynamic ) v2.Columns[0] ;

			return new CDVectorRec<T>(x, y, z) ;
			}

		/// <summary>
		/// Only indices 0, 1 and 2 are valid; any other index throws IndexOutOfRangeException on
		/// both get and set.
		/// </summary>
		public T this[int i] {
			get {
				if( i == 0 ) return this.X ;
				if( i == 1 ) return this.Y ;
				if( i == 2 ) return this.Z ;
				throw new System.IndexOutOfRangeException( "Vector access" ) ;
				}
			set {
				switch( i ) {
					case 0: this.X = value ; break ;
					case 1: this.Y = value ; break ;
					case 2: this.Z = value ; break ;
					default: throw new System.IndexOutOfRangeException( "Vector access" ) ;
					}
				}
			}

		// This is to keep the interfaces the same between native
		// and managed manipulation libraries.

		public virtual object DeepClone( ) {
			CDVectorRec<T> Ret = new CDVectorRec<T>( ) ;
			// Each element is copied by assignment, so for a reference-type T the clone shares the
			// same element objects.
			for( int i = 0 ; i < Columns.GetLength( 0 ) ; i++ )
				Ret[i] = this[i];
			return Ret ;
			}
	} // CDVectorRec
} // CMUtils.Internal
