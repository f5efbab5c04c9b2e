// Stands in for the WinUI host here: builds the app, asks it for its window as a host does at
// launch and prints what the page shows. Usage: HeadlessHost [login password]
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using TransportMauiApp;

var app = MauiProgram.CreateMauiApp();
var application = app.Services.GetRequiredService<IApplication>();
var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
var page = ((NavigationPage)window.Page!).CurrentPage;

Print(page);
if (args.Length < 2) return;

var entries = Views(page).OfType<Entry>().ToList();
entries[0].Text = args[0];
entries[1].Text = args[1];
((IButtonController)Views(page).OfType<Button>().Single(button => button.Text == "Войти")).SendClicked();

// The login runs on pool threads: wait for the drivers section or the status label to show.
for (var waited = 0; waited < 100 && !Views(page).OfType<Label>().Any(label =>
         label.IsVisible && label.Text is { } text && (text.StartsWith("Водители:") || text.StartsWith("Ошибка") || text.StartsWith("Неверный"))); waited++)
{
    await Task.Delay(100);
}

Console.WriteLine();
Print(page);

static IEnumerable<Element> Views(Element element) =>
    new[] { element }.Concat(((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Views));

static void Print(Page page)
{
    Console.WriteLine($"[{page.Title}]");
    foreach (var view in Views(page).OfType<View>().Where(view => view.IsVisible))
    {
        var line = view switch
        {
            Label label => label.Text,
            Entry entry => $"<{entry.Placeholder}> {entry.Text}",
            Button button => $"[ {button.Text} ]",
            Picker picker => $"{picker.Title}: {picker.SelectedItem}",
            CollectionView list => string.Join(Environment.NewLine,
                list.ItemsSource.Cast<object>().Select(item => $"  {item}").DefaultIfEmpty($"  {list.EmptyView}")),
            _ => null
        };
        if (line != null) Console.WriteLine(line);
    }
}
