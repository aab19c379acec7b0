// Stand-in for the Android host's screen (the renderers' part): it shows pages as they come and go,
// prints what is on screen, and delivers taps, typing, toggles and picks to the element meant.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Udara.Plugin.XFColorPickerControl;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace draroTec.Host
{
    public sealed partial class HostApp
    {
        readonly List<(object Dialog, string Line, string[] Buttons, Action<string> Answer)> _dialogs =
            new List<(object, string, string[], Action<string>)>();
        List<Page> _shown = new List<Page>();

        static IReadOnlyList<PopupPage> Popups => PopupNavigation.Instance.PopupStack;

        /// <summary>
        /// An alert, action sheet or prompt that Forms asked the platform to open; answer gets the
        /// button tapped, or null for the back key.
        /// </summary>
        void Open(object dialog, string line, IEnumerable<string> buttons, Action<string> answer)
        {
            var shown = buttons.Where(b => b != null).ToArray();
            line += string.Concat(shown.Select(b => $" [{b}]"));
            _dialogs.Add((dialog, line, shown, answer));
            Print(line);
        }

        void Close(string button)
        {
            var answer = _dialogs[^1].Answer;
            _dialogs.RemoveAt(_dialogs.Count - 1);
            answer(button);
        }

        /// <summary>
        /// The pages from the top modal page (or the main page) to the page in front: through the
        /// flyout page (to its menu while presented), navigation pages and tabs.
        /// </summary>
        List<Page> Chain()
        {
            var pages = new List<Page>();
            for (var page = App.MainPage.Navigation.ModalStack.LastOrDefault() ?? App.MainPage; page != null;
                 page = page is FlyoutPage flyout ? (flyout.IsPresented ? flyout.Flyout : flyout.Detail) : (page as IPageContainer<Page>)?.CurrentPage)
                pages.Add(page);
            return pages;
        }

        /// <summary>Every page on screen: a flyout page holds its menu and its detail.</summary>
        static IEnumerable<Page> Shown(Page page) => new[] { page }.Concat((page is FlyoutPage flyout
            ? new[] { flyout.Flyout, flyout.Detail }
            : new[] { (page as IPageContainer<Page>)?.CurrentPage }).Where(p => p != null).SelectMany(Shown));

        /// <summary>
        /// What the renderers do as pages come and go: pages leaving the screen disappear, pages coming
        /// on it appear, and the pages and popups on it are platform-enabled, which lets their alerts open.
        /// </summary>
        void Render()
        {
            var shown = Shown(App.MainPage.Navigation.ModalStack.LastOrDefault() ?? App.MainPage).ToList();
            foreach (var page in _shown.Except(shown).Reverse())
                page.SendDisappearing();
            foreach (var page in shown.Except(_shown))
            {
                page.IsPlatformEnabled = true;
                page.SendAppearing();
            }

            foreach (var popup in Popups)
                popup.IsPlatformEnabled = true;
            _shown = shown;
        }

        void Show()
        {
            var chain = Chain();
            var names = Names(chain);
            var text = new StringBuilder($"page: {chain[^1].Title} [{string.Join(" > ", chain.Select(p => p.GetType().Name))}]\n");
            foreach (var tabbed in chain.OfType<TabbedPage>())
                text.AppendLine("tabs: " + string.Join(" | ", tabbed.Children.Select(c => c == tabbed.CurrentPage ? $"*{c.Title}*" : c.Title)));
            foreach (var item in chain.SelectMany(p => p.ToolbarItems))
                text.AppendLine("toolbar: " + Line(item, names));
            foreach (var child in Children(chain[^1]))
                Write(text, child, names, "  ");
            foreach (var popup in Popups)
            {
                text.AppendLine("popup: " + popup.GetType().Name);
                foreach (var child in Children(popup))
                    Write(text, child, names, "  ");
            }

            foreach (var dialog in _dialogs)
                text.AppendLine(dialog.Line);
            Print(text.ToString().TrimEnd());
        }

        void Write(StringBuilder text, Element element, Dictionary<object, string> names, string indent)
        {
            if (element is VisualElement { IsVisible: false })
                return;
            var line = Line(element, names);
            if (line != null)
            {
                text.AppendLine(indent + line);
                indent += "  ";
            }

            if (element is ListView list)
            {
                var index = 0;
                foreach (var (_, row, cell) in Rows(list))
                    text.AppendLine(indent + (row < 0 ? "group: " : $"[{index++}] ") +
                                    string.Join(" | ", Visible(cell).Select(Text).Where(t => !string.IsNullOrEmpty(t))) + (cell.IsEnabled ? "" : " disabled"));
                return;
            }

            foreach (var child in Children(element))
                Write(text, child, names, indent);
        }

        /// <summary>An element's line: type, name, text and state; null for a container without a name.</summary>
        static string Line(Element element, Dictionary<object, string> names)
        {
            names.TryGetValue(element, out var name);
            if (element is Layout && name == null)
                return null;
            var text = Text(element);
            var line = element.GetType().Name + (name == null ? "" : " " + name) + (text == null ? "" : $" \"{text}\"");
            if (name == null && text == null && AutomationProperties.GetName(element) is string described)
                line += $" ({described})";
            if (element is InputView { Placeholder: string placeholder })
                line += $" placeholder \"{placeholder}\"";
            if (element is Picker picker)
                line += " items: " + string.Join(" | ", picker.Items.Select((item, i) => i + " " + item));
            if (element is RadioButton { IsChecked: true })
                line += " checked";
            if (element is CarouselView carousel)
                line += $" {carousel.Position + 1} of {carousel.ItemsSource?.Cast<object>().Count()}";
            return element is VisualElement { IsEnabled: false } || element is MenuItem { IsEnabled: false } ? line + " disabled" : line;
        }

        static string Text(Element element) => element switch
        {
            Label label => label.Text ?? label.FormattedText?.ToString(),
            Button button => button.Text,
            InputView input => input.Text,
            Switch toggle => toggle.IsToggled ? "on" : "off",
            CheckBox box => box.IsChecked ? "checked" : "not checked",
            RadioButton radio => radio.Content?.ToString(),
            Picker picker => picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : picker.Title,
            ImageButton image => File(image.Source),
            Image image => File(image.Source),
            ActivityIndicator spinner => spinner.IsRunning ? "running" : null,
            ToolbarItem item => item.Text ?? File(item.IconImageSource),
            TextCell cell => cell.Text,
            _ => null
        };

        static string File(ImageSource source) => (source as FileImageSource)?.File ?? (source as UriImageSource)?.Uri?.ToString();

        /// <summary>The x:Name of each named element of the pages: the fields that XAML generates.</summary>
        Dictionary<object, string> Names(IEnumerable<Page> chain)
        {
            var names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
            foreach (var page in chain.Concat(_shown).Concat(Popups).Distinct())
                for (var type = page.GetType(); type.Assembly != typeof(Page).Assembly; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(page) is Element element)
                            names.TryAdd(element, field.Name);
            return names;
        }

        static IEnumerable<Element> Children(Element element) => (element switch
        {
            ListView list => Rows(list).Select(r => (Element)r.Cell),
            ViewCell cell => new Element[] { cell.View },
            CarouselView carousel => CurrentItemView(carousel),
            ItemsView items => ItemViews(items),
            ContentPage page => new Element[] { page.Content },
            Page _ => Enumerable.Empty<Element>(),
            _ => ((IElementController)element).LogicalChildren
        }).Where(e => e != null);

        static IEnumerable<Element> Visible(Element element) => element is VisualElement { IsVisible: false }
            ? Enumerable.Empty<Element>()
            : new[] { element }.Concat(Children(element).SelectMany(Visible));

        /// <summary>A list's rows in order; a grouped list has a header row (Row -1) before each group's rows.</summary>
        static IEnumerable<(int Group, int Row, Cell Cell)> Rows(ListView list)
        {
            ITemplatedItemsList<Cell> items = list.TemplatedItems;
            return list.IsGroupingEnabled
                ? Enumerable.Range(0, items.Count).SelectMany(g => new[] { (g, -1, items.GetGroup(g).HeaderContent) }
                    .Concat(items.GetGroup(g).Select((cell, i) => (g, i, cell))))
                : items.Select((cell, i) => (0, i, cell));
        }

        /// <summary>The carousel's current item made from its template, as a renderer does.</summary>
        static IEnumerable<Element> CurrentItemView(CarouselView carousel)
        {
            var item = carousel.ItemsSource?.Cast<object>().ElementAtOrDefault(carousel.Position);
            var made = ((IElementController)carousel).LogicalChildren.OfType<View>().ToList();
            if (item == null || carousel.ItemTemplate == null)
                return made;
            var view = made.FirstOrDefault(v => Equals(v.BindingContext, item));
            if (view == null)
            {
                // Views of other items are dropped before the current item's view is made, so only
                // the current item keeps a view here, while Android's carousel also keeps the
                // views of neighbouring items.
                made.ForEach(carousel.RemoveLogicalChild);
                var template = carousel.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, carousel) : carousel.ItemTemplate;
                view = (View)template.CreateContent();
                view.BindingContext = item;
                carousel.AddLogicalChild(view);
            }

            if (!Equals(carousel.CurrentItem, item))
                carousel.CurrentItem = item;
            return new[] { view };
        }

        /// <summary>The views of a collection's items made from its template, as a renderer does.</summary>
        static IEnumerable<Element> ItemViews(ItemsView items)
        {
            var made = ((IElementController)items).LogicalChildren.OfType<View>().ToList();
            if (items.ItemsSource == null || items.ItemTemplate == null)
                return made;
            // A view is made for every item at once, whereas Android's renderer makes views only
            // for the items scrolled into sight.
            return items.ItemsSource.Cast<object>().Select(item =>
            {
                var view = made.FirstOrDefault(v => Equals(v.BindingContext, item));
                if (view == null)
                {
                    var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
                    view = (View)template.CreateContent();
                    view.BindingContext = item;
                    items.AddLogicalChild(view);
                }

                return view;
            }).ToList();
        }

        /// <summary>What a tap can reach, front first: the top popup, else the tabs, the toolbar and the page in front.</summary>
        IEnumerable<Element> TopLayer()
        {
            if (_dialogs.Count > 0)
                return Enumerable.Empty<Element>();
            if (Popups.Count > 0)
                return Children(Popups[^1]).SelectMany(Visible);
            var chain = Chain();
            return chain.OfType<TabbedPage>().SelectMany(t => t.Children).Cast<Element>()
                .Concat(chain.SelectMany(p => p.ToolbarItems))
                .Concat(Children(chain[^1]).SelectMany(Visible));
        }

        /// <summary>The first element in front with the name, text, description, placeholder or type given.</summary>
        Element Find(string key)
        {
            var names = Names(Chain());
            var found = TopLayer().FirstOrDefault(e => new[]
            {
                names.GetValueOrDefault(e), Text(e), AutomationProperties.GetName(e), (e as InputView)?.Placeholder, (e as Page)?.Title, e.GetType().Name
            }.Any(label => string.Equals(label, key, StringComparison.OrdinalIgnoreCase)));
            if (found == null)
                Print("not on screen: " + key);
            return found;
        }

        /// <summary>
        /// The element found, or the first fitting element around it (in its row, else in its
        /// parent and so on up): the switch beside a label.
        /// </summary>
        Element Near(string key, Func<Element, bool> fits)
        {
            var target = Find(key);
            for (var e = target; e != null && !(e is Page); e = e.Parent)
            {
                var found = Visible(e).FirstOrDefault(fits);
                if (found != null)
                    return found;
                if (e is Cell)
                    break;
            }

            if (target != null)
                Print("nothing of the kind at " + key);
            return null;
        }

        void Tap(string key)
        {
            if (_dialogs.Count > 0)
            {
                Answer(key);
                return;
            }

            var target = Find(key);
            if (target is ToolbarItem item)
            {
                // A tap on a disabled toolbar item is printed here, whereas on a device it simply
                // has no effect.
                if (item.IsEnabled)
                    ((IMenuItemController)item).Activate();
                else
                    Print("disabled: " + key);
                return;
            }

            if (target is Page tab)
            {
                ((TabbedPage)tab.Parent).CurrentPage = tab;
                return;
            }

            for (var e = target; e != null && !(e is Page); e = e.Parent)
            {
                if (e is VisualElement { IsEnabled: false } || e is Cell { IsEnabled: false })
                {
                    Print("disabled: " + key);
                    return;
                }

                // Only recognizers that need a single tap fire here; one that needs two or more
                // taps never does, unlike on a device, where a double tap triggers it.
                var taps = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (e is IButtonController button)
                {
                    // All three button events are sent at once with no touch in between, whereas
                    // on Android they come from separate touch-down and touch-up events.
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                }
                else if (e is Switch || e is CheckBox || e is RadioButton)
                    Flip(e);
                else if (taps?.Count > 0)
                    taps.Where(t => t.NumberOfTapsRequired == 1).ToList().ForEach(t => t.SendTapped((View)e));
                else if (e is Cell cell && cell.Parent is ListView list && Rows(list).FirstOrDefault(r => r.Cell == cell) is { Row: >= 0 } row)
                    list.NotifyRowTapped(row.Group, row.Row, cell);
                else
                    continue;
                return;
            }

            if (target != null)
                Print("a tap on " + key + " does nothing");
        }

        /// <summary>Answers the dialog in front with the button given.</summary>
        void Answer(string key)
        {
            var button = _dialogs[^1].Buttons.FirstOrDefault(b => string.Equals(b, key, StringComparison.OrdinalIgnoreCase));
            if (button == null)
                Print("the dialog has no button " + key);
            else
                Close(button);
        }

        /// <summary>Android's back key: the dialog, else the popup, else the modal and navigation stacks.</summary>
        void Back()
        {
            if (_dialogs.Count > 0)
                Close(null);
            else if (Popups.Count > 0)
            {
                if (!Popups[^1].SendBackButtonPressed())
                    PopupNavigation.Instance.PopAsync();
            }
            else if (!(App.MainPage.Navigation.ModalStack.LastOrDefault() ?? App.MainPage).SendBackButtonPressed())
                Print("back: the app goes to the background");
        }

        void TypeText(string key, string text)
        {
            if (_dialogs.Count > 0 && _dialogs[^1].Dialog is PromptArguments prompt)
            {
                _dialogs.RemoveAt(_dialogs.Count - 1);
                prompt.SetResult(text);
                return;
            }

            switch (Near(key, e => e is InputView))
            {
                case Entry entry:
                    // The user's tap into the field focuses it first.
                    entry.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                    // The whole text is set at once, so TextChanged fires once rather than per
                    // character as typing on a keyboard would, and Completed is sent as if the
                    // return key were pressed.
                    entry.Text = text;
                    entry.SendCompleted();
                    entry.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
                    break;
                case Editor editor:
                    // Unlike the entry here, the editor gets no focus change before or after its
                    // text is set.
                    editor.Text = text;
                    editor.SendCompleted();
                    break;
            }
        }

        void Toggle(string key)
        {
            var toggle = Near(key, e => e is Switch || e is CheckBox || e is RadioButton);
            if (toggle is VisualElement { IsEnabled: false })
                Print("disabled: " + key);
            else if (toggle != null)
                Flip(toggle);
        }

        static void Flip(Element element)
        {
            switch (element)
            {
                case Switch toggle: toggle.IsToggled = !toggle.IsToggled; break;
                case CheckBox box: box.IsChecked = !box.IsChecked; break;
                case RadioButton radio: radio.IsChecked = true; break;
            }
        }

        /// <summary>A picker's or carousel's item; on a colour picker, a touch on its middle (full-hue) row, index percent across.</summary>
        void Pick(string key, int index)
        {
            switch (Near(key, e => e is Picker || e is CarouselView || e is ColorPicker))
            {
                case Picker picker: picker.SelectedIndex = index; break;
                case CarouselView carousel: carousel.Position = index; break;
                case ColorPicker colours:
                    // The pointer ring is placed directly instead of by a touch: index 50 gives
                    // 0.5 across, the middle of the hue row, and 0 or 100 its ends.
                    colours.PointerRingPositionXUnits = index / 100d;
                    colours.PointerRingPositionYUnits = 0.5;
                    break;
            }
        }

        void Select(string key, int index)
        {
            if (!(Near(key, e => e is ListView) is ListView list))
                return;
            var (group, row, cell) = Rows(list).Where(r => r.Row >= 0).ElementAtOrDefault(index);
            if (cell == null)
                Print("no row " + index + " in " + key);
            else if (!cell.IsEnabled)
                Print("disabled: row " + index);
            else
                list.NotifyRowTapped(group, row, cell);
        }
    }
}
