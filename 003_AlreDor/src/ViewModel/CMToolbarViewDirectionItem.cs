/*
 * Supplies the toolbar button labelled "Orient" with the "ViewDirection" image, marked as grouped
 * by default.
 */
using MelteVan;

namespace AlreDor.ViewModel
{
   public class CMToolbarViewDirectionItem : CMToolbarItem
   {
      #region Properties

      public bool IsGrouped { get; set; }

      #endregion Properties

      public CMToolbarViewDirectionItem()
      {
         Text = "Orient";
         ImagePath = "ViewDirection";
         IsGrouped = true;
      }
   }
}
