/*
 * Builds the WPF flow-document tables shown in the info panel for site positions and for
 * displacement parameters. Each builder writes a separator, a title row, a separator, one row per
 * site for at most the first 1000 sites, and a closing separator. The finished table becomes the
 * single block in InfoPositions or InfoEllipsoids and the matching changed flag is cleared. Labels
 * are cut to six characters and the numeric cells use an 11-point Consolas paragraph so digits
 * line up.
 */
using System.Collections.Generic;
using System.Linq;

using AlreDor.Utils;
using CMUtils;
using CMUtils.Internal;
using System.Windows.Documents;
using System.Windows;
using VelriRia;
using System.Globalization;

namespace AlreDor.Model
{
	// MARK: -
	// MARK: class CMCrystal

	public partial class CMCrystal: CMStructure, CMUtils.CMIRedBlueStereo
	{

		#region Info tables

		/// <summary>
		/// Builds the position table: site label, occupancy, fractional x, y, z to four decimals
		/// and the site's NumInCell, followed by a total row.
		/// </summary>
		public void _BuildInfoPositions()
		{
			CMFont font = new CMFont("Consolas")
			{
				Size = 11,
			};

			// Six column widths; maxColumn is reused as the span so the separator and total rows
			// cover the whole table.
			int[] columns = { 50, 54, 0, 0, 0, 20 };
			int maxColumn = columns.Length;
			Table table = CreateTable(columns);

			// Header rows.

			var headerRow = new TableRow();
			table.RowGroups[0].Rows.Add(headerRow);
			headerRow.Cells.Add(ShortDataTableCellNoPadding( // ------------
				new Paragraph(new Run("–––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––"))
				, maxColumn, TextAlignment.Left));

			var titleRow = new TableRow();
			table.RowGroups[0].Rows.Add(titleRow);
			titleRow.Cells.Add(DataTableCellNoPadding(new Paragraph(new Run("Site")), 1, TextAlignment.Left));
			titleRow.Cells.Add(DataTableCellNoPadding(new Paragraph(new Run("Occ.")), 1, TextAlignment.Left));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("<i>x/a</i>", InfoFont)), 1, TextAlignment.Right));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("<i>y/b</i>", InfoFont)), 1, TextAlignment.Right));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("<i>z/c</i>", InfoFont)), 1, TextAlignment.Right));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("<i>m</i>", InfoFont)), 1, TextAlignment.Right));

			// Separator row.

			var threeLineRow = new TableRow();
			table.RowGroups[0].Rows.Add(threeLineRow);
			threeLineRow.Cells.Add(ShortDataTableCellNoPadding( // ------------
				new Paragraph(new Run("–––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––"))
				, maxColumn, TextAlignment.Left));

			// Build rows.

			foreach (CMSite site in Sites.Take(1000))
			{
				// Rows come from at most the first 1000 sites; any further sites are not listed.
				var row = new TableRow();
				table.RowGroups[0].Rows.Add(row);

				string label = StringUtils.Truncate(site.Label, 6);
				row.Cells.Add(DataTableCell(new Paragraph(new Run(label)), 1, TextAlignment.Left));

				// The occupancy string is turned into tagged markup and then into formatted runs,
				// so its markup renders in InfoFont.
				string occString = site.OccupancyStringForMaxOccupants(1, 2);
				string fieldString = CMStructure.TaggedStringForFormulaString(occString);
				row.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags(fieldString, InfoFont)), 1, TextAlignment.Left));
				row.Cells.Add(NumericTableCell(new Paragraph(new Run($"{site.FracCoordinates.X:F4}"))
				{
					FontFamily = font.Typeface.FontFamily,
					FontSize = font.Size,

				}, 1, TextAlignment.Right));

				row.Cells.Add(NumericTableCell(new Paragraph(new Run($"{site.FracCoordinates.Y:F4}"))
				{
					FontFamily = font.Typeface.FontFamily,
					FontSize = font.Size,

				}, 1, TextAlignment.Right));

				row.Cells.Add(NumericTableCell(new Paragraph(new Run($"{site.FracCoordinates.Z:F4}"))
				{
					FontFamily = font.Typeface.FontFamily,
					FontSize = font.Size,

				}, 1, TextAlignment.Right));

				row.Cells.Add(NumericTableCell(new Paragraph(new Run($"{site.NumInCell}")), 1, TextAlignment.Right));
			}

			// Trailing rows.

			var threeLineRow2 = new TableRow();
			table.RowGroups[0].Rows.Add(threeLineRow2);
			threeLineRow2.Cells.Add(ShortDataTableCellNoPadding( // ------------
				new Paragraph(new Run("–––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––"))
				, maxColumn, TextAlignment.Left));

			var trailingRow = new TableRow();
			table.RowGroups[0].Rows.Add(trailingRow);
			// The total comes from NumAtomsInCell rather than from counting rows, so it can differ
			// from the number of rows above.
			string totalString = string.Format(CultureInfo.InvariantCulture,
				"Total Sites in Unit Cell: {0}", NumAtomsInCell);

			trailingRow.Cells.Add(DataTableCell(
				new Paragraph(new Run(totalString)),
				maxColumn, TextAlignment.Right));

			// Push table into info list.

			InfoPositions = new List<Block>()
			{
				table
			};

			// Clearing the flag after replacing InfoPositions records that the table matches the
			// current sites.
			InfoPositionsHasChanged = false;
		}

		/// <summary>
		/// Builds the displacement table with U11, U22, U33, U23, U13 and U12 per site to two
		/// decimals. Without ellipsoids it returns at once, leaving InfoEllipsoids and
		/// InfoEllipsoidsHasChanged as they were.
		/// </summary>
		public void _BuildInfoEllipsoids()
		{
			if (!HasEllipsoids)
			{
				return;
			}

			// Font definition

			CMFont font = new CMFont("Consolas")
			{
				Size = 11,
			};

			// Table definition

			int[] columns = { 50, 0, 0, 0, 0, 0, 0 };
			// Seven columns, matching the span of 7 given to the separator rows below.
			Table table = CreateTable(columns);

			// Header rows.

			var headerRow = new TableRow();
			table.RowGroups[0].Rows.Add(headerRow);
			headerRow.Cells.Add(ShortDataTableCellNoPadding( // ------------
				new Paragraph(new Run("–––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––"))
				, 7, TextAlignment.Left));

			var titleRow = new TableRow();
			table.RowGroups[0].Rows.Add(titleRow);
			titleRow.Cells.Add(DataTableCellNoPadding(new Paragraph(new Run("Site")), 1, TextAlignment.Left));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("U<sub>11</sub>", InfoFont)), 1, TextAlignment.Right));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("U<sub>22</sub>", InfoFont)), 1, TextAlignment.Right));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("U<sub>33</sub>", InfoFont)), 1, TextAlignment.Right));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("U<sub>23</sub>", InfoFont)), 1, TextAlignment.Right));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("U<sub>13</sub>", InfoFont)), 1, TextAlignment.Right));
			titleRow.Cells.Add(DataTableCellNoPadding(DataParagraph(StringFormatting.ConvertTags("U<sub>12</sub>", InfoFont)), 1, TextAlignment.Right));

			// Separator row.

			var threeLineRow = new TableRow();
			table.RowGroups[0].Rows.Add(threeLineRow);
			threeLineRow.Cells.Add(ShortDataTableCellNoPadding( // ------------
				new Paragraph(new Run("–––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––"))
				, 7, TextAlignment.Left));

			// Loop over sites.

			foreach( CMSite site in Sites.Take(1000) )
			{
				var row = new TableRow();
				table.RowGroups[0].Rows.Add(row);

				string label = StringUtils.Truncate(site.Label, 6);
				row.Cells.Add(DataTableCellNoPadding(new Paragraph(new Run(label)), 1, TextAlignment.Left));

				// A site with no ellipsoid shows '-' in every U column.
				string u11 = "-", u22 = "-", u33 = "-", u23 = "-", u13 = "-", u12 = "-";
				CMThermalEllipsoid ellipsoid = site.ThermalEllipsoid;
				if( ellipsoid != null )
				{
					if( ellipsoid.IsAnisotropic)
					{
						CMAnisotropicThermalEllipsoid anisoellipsoid = ellipsoid as CMAnisotropicThermalEllipsoid;
						// The six components shown are read from the upper triangle of the tensor,
						// so the lower triangle is never printed.
						CMMatrix Uij = anisoellipsoid.Uij(AStar, BStar, CStar);

						u11 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", Uij.Matrix[0,0]);
						u22 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", Uij.Matrix[1, 1]);
						u33 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", Uij.Matrix[2, 2]);
						u23 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", Uij.Matrix[1, 2]);
						u13 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", Uij.Matrix[0, 2]);
						u12 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", Uij.Matrix[0, 1]);
					}
					else
					{
						// An isotropic site puts its Uiso value in the U11 column and the word
						// 'Uiso' in the U22 column, leaving the other four cells empty.
						u11 = string.Format(CultureInfo.InvariantCulture, "{0:F2}", ellipsoid.UIso);
						u22 = "Uiso";
						u33 = u23 = u13 = u12 = string.Empty;
					}
				}

				row.Cells.Add(NumericTableCell(new Paragraph(new Run(u11))
				{
					FontFamily = font.Typeface.FontFamily,
					FontSize = font.Size,
				}, 1, TextAlignment.Right));

				row.Cells.Add(NumericTableCell(new Paragraph(new Run(u22))
				{
					FontFamily = font.Typeface.FontFamily,
					FontSize = font.Size,
				}, 1, TextAlignment.Right));

				row.Cells.Add(NumericTableCell(new Paragraph(new Run(u33))
				{
					FontFamily = font.Typeface.FontFamily,
					FontSize = font.Size,
				}, 1, TextAlignment.Right));

				row.Cells.Add(NumericTableCell(new Paragraph(new Run(u23))
				{
					FontFamily = font.Typeface.FontFamily,
					FontSize = font.Size,
				}, 1, TextAlignment.Right));

				row.Cells.Add(NumericTableCell(new Paragraph(new Run(u13))
				{
					FontFamily = font.Typeface.FontFamily,
					FontSize = font.Size,
				}, 1, TextAlignment.Right));

				row.Cells.Add(NumericTableCell(new Paragraph(new Run(u12))
				{
					FontFamily = font.Typeface.FontFamily,
					FontSize = font.Size,
				}, 1, TextAlignment.Right));
			}

			// Final separator line

			var threeLineRow2 = new TableRow();
			table.RowGroups[0].Rows.Add(threeLineRow2);
			threeLineRow2.Cells.Add(ShortDataTableCellNoPadding( // ------------
				new Paragraph(new Run("–––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––––"))
				, 7, TextAlignment.Left));

			// Push table into info list.

			InfoEllipsoids = new List<Block>()
			{
				table
			};

			// Clearing the flag after replacing InfoEllipsoids records that the table matches the
			// current sites.
			InfoEllipsoidsHasChanged = false;
		}



		#endregion
	}
}
