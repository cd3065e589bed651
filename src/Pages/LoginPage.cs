/*
 * The sign-in screen: email and password entries bound to the view model, and the Entrar button
 * running EnterCommand.
 */
using VelteTec.Mobile.ViewModels;
using static VelteTec.Mobile.Pages.PageParts;

namespace VelteTec.Mobile.Pages;

public sealed class LoginPage : ContentPage
{
    public LoginPage(LoginViewModel viewModel)
    {
        BindingContext = viewModel;
        Title = "Entrar";

        var email = new Entry { Placeholder = "E-mail", Keyboard = Keyboard.Email, Style = Style("EntryField") };
        email.SetBinding(Entry.TextProperty, "Email");
        var password = new Entry { Placeholder = "Senha", IsPassword = true, Style = Style("EntryField") };
        password.SetBinding(Entry.TextProperty, "Password");
        // Shown while the view model's Offline is true. It tells the user that only the first
        // sign-in needs internet and that the app then works offline.
        var offlineHint = new Label
        {
            Text = "Sem rede. O primeiro acesso precisa de internet; depois o app funciona offline.",
            Style = Style("MutedLabel")
        }.VisibleWhen("Offline");

        Content = Screen(
            new Label { Text = "VelteTec", Style = Style("TitleLabel") },
            email, password, Button("Entrar", "PrimaryButton", "EnterCommand"), Busy(), Error(), offlineHint);
    }
}
