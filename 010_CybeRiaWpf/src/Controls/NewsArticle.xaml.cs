namespace CybeRia.Wpf.Controls;

// The in-app view of one news article: headline, date, banner, summary,
// body and an action button.
public partial class NewsArticle
{
   /// <summary>
   /// The bindings read from whatever DataContext the caller sets.
   /// </summary>
   public NewsArticle()
   {
      InitializeComponent();
   }
}
