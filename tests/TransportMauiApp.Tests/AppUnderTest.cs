using Microsoft.Extensions.DependencyInjection;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransportMauiApp.Tests;

/// <summary>
/// Starts the app as its host does and drives MainPage through its own controls, on the database
/// of database/schema.sql. Every test starts from empty data tables.
/// </summary>
public static class AppUnderTest
{
    public const string LocalConnection =
        "Host=127.0.0.1;Port=5432;Database=dbwork;Username=app_user;Password=app_user;Search Path=app_user";

    public static string Connection { get; } =
        Environment.GetEnvironmentVariable("TRANSPORT_DB_CONNECTION") ?? LocalConnection;

    public static Page Start(string? connection = null)
    {
        Environment.SetEnvironmentVariable("TRANSPORT_DB_CONNECTION", connection ?? Connection);
        var app = MauiProgram.CreateMauiApp();
        var application = app.Services.GetRequiredService<IApplication>();
        var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
        return ((NavigationPage)window.Page!).CurrentPage;
    }

    public static async Task<Page> LogInAsync(string login, string password)
    {
        var page = Start();
        Entry(page, "Логин").Text = login;
        Entry(page, "Пароль").Text = password;
        Press(page, "Войти");
        await WaitForTextAsync(page, "Водители: ");
        return page;
    }

    public static async Task<Page> OpenSectionAsync(string section, string title)
    {
        var page = await LogInAsync("admin", "admin123");
        Press(page, section);
        await WaitForTextAsync(page, title + ": ");
        return page;
    }

    public static IEnumerable<Element> Views(Element element) =>
        new[] { element }.Concat(((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Views));

    public static IEnumerable<string> Texts(Page page) =>
        Views(page).OfType<Label>().Where(label => label.IsVisible).Select(label => label.Text ?? string.Empty);

    public static Entry Entry(Page page, string placeholder) =>
        Views(page).OfType<Entry>().Single(entry => entry.Placeholder == placeholder);

    public static Picker Picker(Page page, string title) =>
        Views(page).OfType<Picker>().Single(picker => picker.Title == title);

    public static CollectionView List(Page page) => Views(page).OfType<CollectionView>().Single();

    public static List<string> Rows(Page page) =>
        List(page).ItemsSource.Cast<object>().Select(item => item.ToString()!).ToList();

    public static void Select(Page page, int index) =>
        List(page).SelectedItem = List(page).ItemsSource.Cast<object>().ElementAt(index);

    public static void Pick(Page page, string title, string startsWith) =>
        Picker(page, title).SelectedItem = Picker(page, title).ItemsSource.Cast<object>().First(item => item.ToString()!.StartsWith(startsWith));

    public static void Press(Page page, string text) =>
        ((IButtonController)Views(page).OfType<Button>().Single(button => button.Text == text)).SendClicked();

    /// <summary>The handlers go on on pool threads: waits for a visible label that starts so.</summary>
    public static async Task WaitForTextAsync(Page page, string startsWith)
    {
        for (var waited = 0; waited < 200; waited++)
        {
            if (Texts(page).Any(text => text.StartsWith(startsWith))) return;
            await Task.Delay(50);
        }

        throw new TimeoutException($"No text starting with \"{startsWith}\" in: {string.Join(" | ", Texts(page))}");
    }

    /// <summary>Presses a button that is expected to write nothing, then gives a wrong write time to land.</summary>
    public static async Task PressAndSettleAsync(Page page, string text)
    {
        Press(page, text);
        await Task.Delay(500);
    }

    public static object? Sql(string sql)
    {
        using var connection = new NpgsqlConnection(Connection);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        return command.ExecuteScalar();
    }

    public static void ClearData() =>
        Sql("truncate transport_flight, route_point, route, transport, driver restart identity");
}
