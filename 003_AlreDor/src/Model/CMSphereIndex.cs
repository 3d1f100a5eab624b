namespace AlreDor.Model
{
	/**
	Utility class to index atoms and primitives in a collection of atoms.
	atom       The atom the sphere index is about.
	sphereID The sphere Index.
	polyID   The poly Index.
	*/
	public class CMSphereIndex
	{
		public CMAtomDescriptor Atom  { get; set; }
		public int SphereID { get; set; }
		public int PolyID { get; set; }

		public CMSphereIndex()
		{
			// A value of -1 in either ID means no sphere or poly index has been assigned.
			this.Atom = null;
			this.SphereID = -1;
            this.PolyID = -1;
		}

    }

}
