// Stand-in for the phone: draws the current page as text and collects what can be tapped, typed or picked.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace VelteTec.Stubs.Device;

/// <summary>
/// Renders a page as indented text by walking its visual tree and skipping invisible subtrees. Each
/// tappable line gets a Tappable whose keys are the texts a command can match and whose action
/// raises the control's own click, tap or selection. Entries, editors and pickers are collected so
/// they can be typed into or picked. Items views get one templated cell per item, reused on later
/// renders for items still in the source.
/// </summary>
sealed record Tappable(string?[] Keys, Action Act);

sealed class Screen
{
    public readonly StringBuilder Text = new();
    public readonly List<Tappable> Taps = [];
    public readonly List<InputView> Fields = [];
    public readonly List<Picker> Pickers = [];

    // CollectionView has no platform to realize its cells: they are built here, one per item, and kept.
    static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> cells = [];
    static readonly MethodInfo sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    public static Screen Of(Page? page)
    {
        var s = new Screen();
        if (page is null) return s;
        s.Line(0, $"== {page.Title} ==");
        foreach (var item in page.ToolbarItems)
        {
            s.Line(0, "[Toolbar] " + item.Text);
            s.Taps.Add(new([item.Text], ((IMenuItemController)item).Activate));
        }
        s.Walk((page as ContentPage)?.Content, 0);
        return s;
    }

    void Line(int depth, string text) => Text.Append(' ', depth * 2).AppendLine(text);

    static string? LabelText(Label l) => l.FormattedText?.ToString() is { Length: > 0 } f ? f : l.Text;

    // Texts of the visible labels in a subtree, in order.
    static IEnumerable<string> Labels(Element e) =>
        e is VisualElement { IsVisible: false } ? []
        : e is Label l ? [LabelText(l) ?? ""]
        : Children(e).SelectMany(Labels);

    static IEnumerable<Element> Children(Element e) => ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>();

    void Walk(Element? e, int depth)
    {
        if (e is null || e is VisualElement { IsVisible: false }) return;
        if ((e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
        {
            var labels = Labels(e).Where(t => t != "").ToArray();
            var description = SemanticProperties.GetDescription(e);
            Line(depth, "[Tap] " + (labels.FirstOrDefault() ?? description));
            Taps.Add(new([description, .. labels], () => sendTapped.Invoke(tap, [e, null])));
            if (e is Label) return;
            depth++;
        }
        switch (e)
        {
            case Label l:
                if (!string.IsNullOrEmpty(LabelText(l))) Line(depth, "Label: " + LabelText(l));
                return;
            case Button b:
                Line(depth, "[Button] " + b.Text + (b.IsEnabled ? "" : " (disabled)"));
                Taps.Add(new([b.Text], b.SendClicked));
                return;
            case ImageButton ib:
                Line(depth, "[ImageButton] " + SemanticProperties.GetDescription(ib));
                Taps.Add(new([SemanticProperties.GetDescription(ib)], ib.SendClicked));
                return;
            case Entry or Editor:
                var input = (InputView)e;
                Line(depth, $"[{(e is Entry ? "Entry" : "Editor")}] {input.Placeholder} = {(e is Entry { IsPassword: true } && input.Text is { Length: > 0 } ? "***" : input.Text)}");
                Fields.Add(input);
                return;
            case Picker p:
                Line(depth, $"[Picker] {p.Title} = {p.Items.ElementAtOrDefault(p.SelectedIndex)}");
                Pickers.Add(p);
                return;
            case ItemsView list:
                Items(list, depth);
                return;
        }
        foreach (var child in Children(e)) Walk(child, depth);
    }

    void Items(ItemsView list, int depth)
    {
        var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
        var old = cells.TryGetValue(list, out var o) ? o : [];
        var now = new Dictionary<object, View>();
        foreach (var item in items)
        {
            if (!old.TryGetValue(item, out var cell))
            {
                var template = list.ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item, list) : list.ItemTemplate;
                cell = template?.CreateContent() as View ?? new Label { Text = item.ToString() };
                cell.BindingContext = item;
                cell.Parent = list;
            }
            now[item] = cell;
            var before = Text.Length;
            // A selectable list without its own tap handler is tapped by selecting the item.
            if (list is SelectableItemsView { SelectionMode: not SelectionMode.None } selectable
                && !cell.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            {
                var labels = Labels(cell).Where(t => t != "").ToArray();
                Line(depth, "[Tap] " + labels.FirstOrDefault());
                Taps.Add(new(labels, () => selectable.SelectedItem = item));
                Walk(cell, depth + 1);
            }
            else Walk(cell, depth);
            if (Text.Length == before) Line(depth, "[Item] " + item);
        }
        cells.AddOrUpdate(list, now);
    }
}
