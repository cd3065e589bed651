/*
 * The expense form, built in code: a category picker, an amount entry and notes are bound two-way
 * to the view model, with SaveCommand on the button.
 */
using VelteTec.Mobile.ViewModels;
using static VelteTec.Mobile.Pages.PageParts;

namespace VelteTec.Mobile.Pages;

public sealed class ExpensePage : ContentPage
{
    public ExpensePage(ExpenseViewModel viewModel)
    {
        BindingContext = viewModel;
        Title = "Despesa";

        var category = new Picker { Title = "Categoria", Style = Style("PickerField") };
        category.SetBinding(Picker.ItemsSourceProperty, "Categories");
        category.SetBinding(Picker.SelectedItemProperty, "Category");
        // Amount is bound as text, so parsing it, including a comma decimal such as 15,50, is left
        // to the view model.
        var amount = new Entry { Placeholder = "Valor (ex.: 15,50)", Keyboard = Keyboard.Numeric, Style = Style("EntryField") };
        amount.SetBinding(Entry.TextProperty, "Amount");
        var notes = new Editor { Placeholder = "Observações", Style = Style("EditorField") };
        notes.SetBinding(Editor.TextProperty, "Notes");

        Content = Screen(category, amount, notes, Button("Salvar", "PrimaryButton", "SaveCommand"), Busy(), Error());
    }
}
