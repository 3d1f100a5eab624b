using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AlreDor.Model;
using AlreDor.Utils;
using CMUtils;

namespace AlreDor.Files
{
  public partial class CMLAMMPSFileImporter : FileImporter
  {
    #region LAMMPS file tags

    private const string CMLAMMPSTimeStepTag = "ITEM: TIMESTEP";
    private const string CMLAMMPSAtomCountTag = "ITEM: NUMBER OF ATOMS";
    private const string CMLAMMPSBoxBoundsTag = "ITEM: BOX BOUNDS";
    private const string CMLAMMPSAtomsTag = "ITEM: ATOMS";

    #endregion

    #region Member Variables

    private CMCrystal Crystal;
    private CMVector RangeMin;
    private CMVector RangeMax;
    private CMVector TiltAngles;
    private int AtomsTypeColumn;
    private int AtomsIDColumn;
    private int AtomsXColumn;
    private int AtomsYColumn;
    private int AtomsZColumn;
    private bool IsTriclinic;
    private bool CoordinatesAreScaled;

    private StreamReader DataFile;
    private int LineIndex;
    private string[] Lines;
    private int NumLines;

    #endregion

    #region Constructor

    /// <summary>
    /// Importer for LAMMPS dump files; each TIMESTEP block becomes its own crystal, so one file can
    /// yield several structures.
    /// </summary>
    public CMLAMMPSFileImporter(bool withProgress) : base(null, withProgress)
    {
      Crystal = null;
      IsTriclinic = false;
    }

    #endregion

    #region FileLoader subclass

    public override bool Import(Stream stream, string name)
    {
      return ImportWithProgress(ImportData, stream, name);
    }

    /// <summary>
    /// Disposes the caller's stream. Any exception is logged and reported as a failed import
    /// instead of propagating.
    /// </summary>
    public bool ImportData(Stream stream, string name)
    {
      try
      {
        FileName = name;

        using (stream)
        using (DataFile = new StreamReader(stream))
          return LoadData();
      }
      catch (Exception e)
      {
        Logger.Instance.Warn($"Error importing LAMMPS file: {e.Message}");
      }

      return false;
    }

    public override MemoryStream IconImage()
    {
      return GetIcon("lammps");
    }
    #endregion

    #region Loading

    /// <summary>
    /// Walks the file by section tags. A TIMESTEP tag must come before the BOX BOUNDS and ATOMS
    /// sections, because those write into the crystal it creates. The atom count is carried over
    /// between steps until a new NUMBER OF ATOMS section replaces it.
    /// </summary>
    private bool LoadData()
    {
      if (DataFile.BaseStream.Length == 0)
        return false;

      // Only a reader whose encoding is UTF8 is accepted; any other encoding is rejected with a
      // readable message before anything is parsed.
      if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
      {
        Error = "Unable to read file!";
        ErrorDetail = $"This file does not appear to contain any readable data. (ZalsaTor expects plain-text ASCII.)";
        return false;
      }

      string lineBuffer = DataFile.ReadToEnd();
      // Splitting keeps empty entries, so line positions match the file; LineIndex is the shared
      // cursor used by the helper readers.
      Lines = lineBuffer.Split(NewLineSeparators, StringSplitOptions.None); NumLines = Lines.Length;
      LineIndex = 0;

      string buffer = string.Empty;
      int numAtoms = 0;
      int stepCount = 0;
      CMCrystal prevCrystal = null;

      while (LineIndex < NumLines)
      {
        SetProgressAmount(1.0 * LineIndex / (1.0 * NumLines));

        // The cursor moves past the tag line here, so each section handler reads its value from
        // the line that follows.
        buffer = Lines[LineIndex++];

        if (buffer.StartsWith(CMLAMMPSTimeStepTag))
        {
          stepCount++;
          SetProgressMessage(string.Format(CultureInfo.InvariantCulture, "Reading structure {0}", stepCount));

          //Read time step:
          buffer = Lines[LineIndex++];
          string line = buffer.ToUTF8();
          int timeStep;
          string[] values = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
          // The time step line must hold exactly one integer token; anything else aborts the whole
          // import.
          if (values.Length == 1)
          {
            try { timeStep = Convert.ToInt32(values[0], CultureInfo.InvariantCulture); }
            catch { return false; }
          }
          else
            return false;

          string notes = string.Format(CultureInfo.InvariantCulture, "Imported from LAMMPS file\\nTime step: {0}\\n", timeStep);
          Crystal = NewCrystal();
          if (stepCount == 1) Crystal.Visible = true; else Crystal.Visible = false;
          Crystal.Name = $"{FileName} {stepCount}";
          Crystal.Notes = notes;

          // Bounds and scaling are reset for every step, so values from an earlier step never leak
          // into the next one.
          RangeMin = new CMVector();
          RangeMax = new CMVector();
          TiltAngles = new CMVector();
          CoordinatesAreScaled = false;
        }
        else if (buffer.StartsWith(CMLAMMPSAtomCountTag))
        {
          //Read number atoms:
          buffer = Lines[LineIndex++];
          string line = buffer.ToUTF8();
          string[] values = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
          if (values.Length == 1)
          {
            // A negative atom count is rejected; zero is allowed and gives a structure with no
            // sites.
            try { numAtoms = Convert.ToInt32(values[0], CultureInfo.InvariantCulture); }
            catch { return false; }
            if (numAtoms < 0)
              return false;
          }
          else
            return false;
        }
        else if (buffer.StartsWith(CMLAMMPSBoxBoundsTag))
        {
          ReadLAMMPSBounds();
        }
        else if (buffer.StartsWith(CMLAMMPSAtomsTag))
        {
          if (!ReadLAMMPSAtomsHeader(buffer))
            return false;

          // The capacity is capped by the lines still unread, so a huge declared count cannot
          // reserve an oversized list. For example, a count of 1,000,000 with 500 lines left gives
          // a capacity of 500.
          List<CMSite> sites = new List<CMSite>(Math.Max(0, Math.Min(numAtoms, NumLines - LineIndex)));

          // Stops at the declared count or at end of file. An unparsable atom line ends the list
          // early and keeps the atoms already read.
          for (int count = 0; count < numAtoms && LineIndex < NumLines; count++)
          {
            CMSite site = ReadLAMMPSAtom();
            if (site == null)
            {
              break;
            }

            sites.Add(site);

            SetProgressAmount(1.0 * LineIndex / (1.0 * NumLines));
          }

          Crystal.SetSites(sites);

          // For large structures the range is pulled just inside one cell so edge atoms are not
          // repeated.
          if (sites.Count > 100000)
          {
            // Performance improvement:
            Crystal.RangeMax = new CMVector(0.9999, 0.9999, 0.9999);
          }

          Crystal.SetRangeLimitsToOneUnitCell();
          Crystal.Generate();

          Crystal.RequestAutoScale();
          Structures.Add(Crystal);

          // Later structures reuse the plot centre of the first structure, so every step is viewed
          // from the same point.
          if (Structures.Count > 1)
          {
            Crystal.PlotCentre = prevCrystal.PlotCentre.Clone();
          }
          else
          {
            prevCrystal = Crystal;
          }

          // Cancellation is only checked after a whole structure is finished, so the structures
          // already added are kept.
          if (UserCancelledImport())
          {
            break;
          }
        }
      }

      return true;
    }

    /*
     * Specifying Whether Coordinates are Scaled
     * 
     * You can determine how box-bound coordinates are printed for atom and velocity coordinates, if the text file contains x,y,z values for
     * atoms.
     * 
     * As discussed on the write_data and dump doc pages, inside the simulation box atom coordinates can be expressed as either unscaled box
     * lengths (distance units), or they can be scaled relative to the periodic box dimension in each direction, so that they are floating
     * point numbers between 0.0 and 1.0.
     *
     * As discussed below on the dump doc page, for triclinic boxes, all six (x,y,z) of the corresponding coordinates are either unscaled
     *（distance units) or scaled（between 0.0 and 1.0) as a group.
     
     */

    /// <summary>
    /// Reads the three lines after the BOX BOUNDS header, "lo hi" per axis, with the tilt factors
    /// xy, xz and yz as a third value when the header names them (a triclinic box, whose bounds
    /// then enclose the tilted box). The cell gets the box's edge lengths and angles; RangeMin is
    /// the box origin.
    /// </summary>
    private void ReadLAMMPSBounds()
    {
      IsTriclinic = Lines[LineIndex - 1].Contains("xy");
      var lo = new CMVector();
      var hi = new CMVector();
      for (int i = 0; i < 3 && LineIndex < NumLines; i++)
      {
        string[] values = Lines[LineIndex++].ToUTF8().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (values.Length < 2)
          return;
        lo[i] = Convert.ToDouble(values[0], CultureInfo.InvariantCulture);
        hi[i] = Convert.ToDouble(values[1], CultureInfo.InvariantCulture);
        TiltAngles[i] = (IsTriclinic && values.Length > 2) ? Convert.ToDouble(values[2], CultureInfo.InvariantCulture) : 0.0;
      }

      // the bounds of a tilted box are widened by the tilts: xlo_bound = xlo + min(0, xy, xz, xy + xz) and so on
      double xy = TiltAngles.X, xz = TiltAngles.Y, yz = TiltAngles.Z;
      lo.X -= Math.Min(Math.Min(0.0, xy), Math.Min(xz, xy + xz));
      hi.X -= Math.Max(Math.Max(0.0, xy), Math.Max(xz, xy + xz));
      lo.Y -= Math.Min(0.0, yz);
      hi.Y -= Math.Max(0.0, yz);
      RangeMin = lo;
      RangeMax = hi;

      double lx = hi.X - lo.X, ly = hi.Y - lo.Y, lz = hi.Z - lo.Z;
      Crystal.A = lx;
      Crystal.B = Math.Sqrt(ly * ly + xy * xy);
      Crystal.C = Math.Sqrt(lz * lz + xz * xz + yz * yz);
      Crystal.Alpha = Math.Acos((xy * xz + ly * yz) / (Crystal.B * Crystal.C)) * 180.0 / Math.PI;
      Crystal.Beta = Math.Acos(xz / Crystal.C) * 180.0 / Math.PI;
      Crystal.Gamma = Math.Acos(xy / Crystal.B) * 180.0 / Math.PI;
    }

    private bool ReadLAMMPSAtomsHeader(string line)
    {
      // The coordinates are treated as scaled only when all three scaled column names appear in
      // the header.
      if (line.Contains("xs") && line.Contains("ys") && line.Contains("zs"))
      {
        CoordinatesAreScaled = true;
      }
      else
      {
        CoordinatesAreScaled = false;
      }

      string buffer = line.Replace(CMLAMMPSAtomsTag, "");
      buffer = buffer.TrimStart(TrimCharacters).ToLower();
      // Column indices are counted from the first header name after the tag. They must match the
      // token positions that ReadLAMMPSAtom gets by splitting on spaces.
      string[] headers = buffer.Split(LineSeparators);
      if (headers.Length < 5)
        return false;

      int index = 0;
      bool type = false;
      bool id = false;
      bool x = false;
      bool y = false;
      bool z = false;
      foreach (string s in headers)
      {
        if (s.Equals("type"))
        {
          AtomsTypeColumn = index;
          type = true;
        }
        else if (s.Equals("id"))
        {
          AtomsIDColumn = index;
          id = true;
        }
        else if (s.Equals("x") || s.Equals("xs"))
        {
          AtomsXColumn = index;
          x = true;
        }
        else if (s.Equals("y") || s.Equals("ys"))
        {
          AtomsYColumn = index;
          y = true;
        }
        else if (s.Equals("z") || s.Equals("zs"))
        {
          AtomsZColumn = index;
          z = true;
        }
        index++;
      }

      // All five columns are required. If a name appears more than once, its last position is the
      // one kept.
      if (!type || !id || !x || !y || !z)
      {
        Error = "Error reading LAMMPS File!";
        ErrorDetail = "Atoms lines do not contact all the 'type', 'id', 'x', 'y' and 'z' fields required by ZalsaTor.";
        return false;
      }

      return true;
    }

    /// <summary>
    /// Returns null for a short or unparsable line, and the caller treats that as the end of the
    /// atom list. Unscaled positions are turned into fractions of the cell, so for example x=7.5
    /// with a minimum of 2.5 and A=10 gives 0.5.
    /// </summary>
    private CMSite ReadLAMMPSAtom()
    {
      string buffer = Lines[LineIndex++];
      string line = buffer.ToUTF8();

      CMVector position = new CMVector();
      int atomID, typeID;
      string[] parameters = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (parameters.Length >= 5)
      {
        try
        {
          atomID = Convert.ToInt32(parameters[AtomsIDColumn], CultureInfo.InvariantCulture);
          typeID = Convert.ToInt32(parameters[AtomsTypeColumn], CultureInfo.InvariantCulture);
          position.X = Convert.ToDouble(parameters[AtomsXColumn], CultureInfo.InvariantCulture);
          position.Y = Convert.ToDouble(parameters[AtomsYColumn], CultureInfo.InvariantCulture);
          position.Z = Convert.ToDouble(parameters[AtomsZColumn], CultureInfo.InvariantCulture);
        }
        catch
        {
          return null;
        }
      }
      else
      {
        return null;
      }

      // The conversion uses the step's box bounds and tilts, so those must already be read. The
      // box vectors are a = (lx, 0, 0), b = (xy, ly, 0) and c = (xz, yz, lz), so the fractions
      // are solved from z back to x.
      if (!CoordinatesAreScaled)
      {
        position.Z = (position.Z - RangeMin.Z) / (RangeMax.Z - RangeMin.Z);
        position.Y = (position.Y - RangeMin.Y - TiltAngles.Z * position.Z) / (RangeMax.Y - RangeMin.Y);
        position.X = (position.X - RangeMin.X - TiltAngles.X * position.Y - TiltAngles.Y * position.Z) / (RangeMax.X - RangeMin.X);
      }

      /* Can't use the atomSymbols values, because they could be another type. Eg you an have N types of hydrogen! */
      string atomLabel = string.Format(CultureInfo.InvariantCulture, "A{0}", typeID);

      CMSite site = new CMSite(atomLabel)
      {
        Label = string.Format(CultureInfo.InvariantCulture, "{0}", atomID),
        FracCoordinates = position
      };
      return site;
    }

    #endregion
  }
}
