using draroTec.Model.DatabaseItems;
using Xamarin.Forms;

namespace draroTec.Controls
{
    /// <summary>
    /// Shows a server message with LinkTemplate when it carries a link (its second text part), and
    /// with HtmlTemplate otherwise.
    /// </summary>
    public class HtmlLinkTemplateSelector : DataTemplateSelector
    {
        public DataTemplate HtmlTemplate { get; set; }

        public DataTemplate LinkTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container) =>
            item is BelmetecMessage message && !string.IsNullOrEmpty(message.MessageTextFormatted2) ? LinkTemplate : HtmlTemplate;
    }
}
