/*
 * Builds the whole interface of this page in code: a login card first, then a workspace with a
 * header, a row of section buttons and a shared content area that each section rebuilds. A
 * successful login stores the session returned by AuthenticateAsync, fills the four cached lists
 * of drivers, transports, routes and flights, and opens the drivers section. Each section loader
 * clears _content, takes a new load number, reads its rows and count from DatabaseService inside
 * RunSafelyAsync, and adds its controls only if no later load has started meanwhile. Add, save and
 * delete forms appear only for an administrator session, and each successful change reloads its
 * section. Exceptions from database calls reach the user as alert dialogs.
 */
using TransportMauiApp.Models;
using TransportMauiApp.Services;

namespace TransportMauiApp
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// One service instance serves the login and every section, so all reads and writes of this
        /// page go through it.
        /// </summary>
        private readonly DatabaseService _database = new();
        /// <summary>
        /// Shared area below the section bar. Every section loader clears and refills it, and
        /// ShowWorkspace places this same instance into each new workspace layout.
        /// </summary>
        private readonly VerticalStackLayout _content = new() { Spacing = 14 };
        /// <summary>
        /// Filled by CreateSectionButton so that a click can reset the highlight of every other
        /// section button. ShowWorkspace clears it before it makes new buttons.
        /// </summary>
        private readonly List<Button> _sectionButtons = new();

        /// <summary>
        /// Null until a login succeeds and set back to null on logout. CanEdit and the user line in
        /// the header read it.
        /// </summary>
        private UserSession? _session;
        /// <summary>
        /// Cached rows used as picker sources and to find the item that matches an id when a record
        /// is selected. LoadLookupsAsync refreshes all four lists, while the drivers and routes
        /// sections refresh only their own list.
        /// </summary>
        private List<Driver> _drivers = new();
        private List<AppTransport> _transports = new();
        private List<TransitRoute> _routes = new();
        private List<TransportFlight> _flights = new();

        /// <summary>
        /// Counts section loads. A load that a newer one has followed while it awaited the database
        /// adds nothing, so only the section clicked last is shown.
        /// </summary>
        private int _sectionLoad;

        /// <summary>
        /// True only for a present session whose IsAdministrator is true. A null session gives
        /// false, so the page is read-only.
        /// </summary>
        private bool CanEdit => _session?.IsAdministrator == true;

        /// <summary>
        /// Starts on the login card. The workspace is built only after authentication succeeds.
        /// </summary>
        public MainPage()
        {
            // Loads the XAML part of the page. ShowLogin then replaces Content straight away.
            InitializeComponent();
            Title = "Учет транспорта";
            ShowLogin();
        }

        /// <summary>
        /// Builds new controls on every call, so the fields are empty again after a logout.
        /// </summary>
        private void ShowLogin()
        {
            var loginEntry = CreateEntry("Логин");
            var passwordEntry = CreateEntry("Пароль");
            passwordEntry.IsPassword = true;

            // Stays hidden until a login attempt fails or throws.
            var statusLabel = new Label
            {
                TextColor = Colors.Firebrick,
                FontSize = 14,
                IsVisible = false
            };

            var loginButton = new Button
            {
                Text = "Войти",
                HeightRequest = 46,
                BackgroundColor = Color.FromArgb("#1D4ED8"),
                TextColor = Colors.White,
                CornerRadius = 8
            };

            // The button is disabled for the whole attempt, so a second click cannot start another
            // authentication while one is still awaited.
            loginButton.Clicked += async (_, _) =>
            {
                statusLabel.IsVisible = false;
                loginButton.IsEnabled = false;

                try
                {
                    // Only the login is trimmed. Spaces in the password are kept and sent as
                    // typed, and an empty field becomes an empty string rather than null.
                    var login = loginEntry.Text?.Trim() ?? string.Empty;
                    var password = passwordEntry.Text ?? string.Empty;
                    // A null result means the credentials were rejected. Connection or query
                    // failures arrive as exceptions and are handled by the catch below.
                    var session = await _database.AuthenticateAsync(login, password);

                    if (session == null)
                    {
                        statusLabel.Text = "Неверный логин или пароль.";
                        statusLabel.IsVisible = true;
                        return;
                    }

                    // The lookup lists are filled before ShowWorkspace runs, so they already hold
                    // data when the first section is built.
                    _session = session;
                    await LoadLookupsAsync();
                    ShowWorkspace();
                }
                catch (Exception ex)
                {
                    // The exception message is shown as it is, after a fixed prefix.
                    statusLabel.Text = "Ошибка подключения: " + ex.Message;
                    statusLabel.IsVisible = true;
                }
                finally
                {
                    // Runs on every path, including the early return for wrong credentials, so the
                    // button never stays disabled.
                    loginButton.IsEnabled = true;
                }
            };

            // A card at most 460 wide, centered both ways inside a padded grid.
            Content = new Grid
            {
                Padding = 22,
                Children =
                {
                    new Border
                    {
                        BackgroundColor = Colors.White,
                        StrokeThickness = 1,
                        Stroke = Color.FromArgb("#D7DEE8"),
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                        MaximumWidthRequest = 460,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center,
                        Padding = 24,
                        Content = new VerticalStackLayout
                        {
                            Spacing = 14,
                            Children =
                            {
                                new Label
                                {
                                    Text = "Авторизация",
                                    FontSize = 26,
                                    FontAttributes = FontAttributes.Bold,
                                    TextColor = Color.FromArgb("#172033")
                                },
                                loginEntry,
                                passwordEntry,
                                loginButton,
                                statusLabel
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Rebuilds the header and the section bar, attaches the shared _content area, then opens
        /// the drivers section. It is called after each successful login.
        /// </summary>
        private void ShowWorkspace()
        {
            // Buttons from an earlier login are dropped, so the highlight loop only touches the
            // current buttons.
            _sectionButtons.Clear();
            _content.Children.Clear();

            // Two columns and two rows: the title and the logout button share row 0, and the user
            // line sits in row 0 of column 0 below them in row 1.
            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            header.Add(new Label
            {
                Text = "Учет транспорта",
                FontSize = 26,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#172033")
            }, 0, 0);

            var logoutButton = new Button
            {
                Text = "Выйти",
                BackgroundColor = Color.FromArgb("#EEF2F7"),
                TextColor = Color.FromArgb("#172033"),
                CornerRadius = 8
            };
            // Logging out clears the session and rebuilds the login card. The cached lists are
            // left alone and are refilled on the next login.
            logoutButton.Clicked += (_, _) =>
            {
                _session = null;
                ShowLogin();
            };
            header.Add(logoutButton, 1, 0);

            // The text is computed once, from the session present when the workspace is built. The
            // first mode text is used when CanEdit is true and the second otherwise.
            var userLabel = new Label
            {
                Text = $"Пользователь: {_session?.Login} | Роль: {_session?.DisplayRole} | Режим: {(CanEdit ? "полный доступ" : "только чтение")}",
                FontSize = 14,
                TextColor = Color.FromArgb("#526070")
            };
            header.Add(userLabel, 0, 1);

            // Five buttons, in the order the sections are offered. The horizontal ScrollView below
            // lets the row scroll when it is wider than the page.
            var sections = new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    CreateSectionButton("Водители", ShowDriversSection),
                    CreateSectionButton("Транспорт", ShowTransportsSection),
                    CreateSectionButton("Маршруты", ShowRoutesSection),
                    CreateSectionButton("Рейсы", ShowFlightsSection),
                    CreateSectionButton("Информация о рейсах", ShowFlightInfoSection)
                }
            };

            Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = 20,
                    Spacing = 16,
                    Children =
                    {
                        header,
                        new ScrollView
                        {
                            Orientation = ScrollOrientation.Horizontal,
                            Content = sections
                        },
                        _content
                    }
                }
            };

            // The drivers section is opened directly rather than through a click, so no section
            // button is highlighted until the user clicks one.
            ShowDriversSection();
        }

        /// <summary>
        /// Registers the button in _sectionButtons. A click resets every registered button to
        /// white, highlights this one and then runs the action.
        /// </summary>
        private Button CreateSectionButton(string text, Action action)
        {
            var button = new Button
            {
                Text = text,
                BackgroundColor = Colors.White,
                BorderColor = Color.FromArgb("#D7DEE8"),
                BorderWidth = 1,
                CornerRadius = 8,
                TextColor = Color.FromArgb("#172033"),
                Padding = new Thickness(14, 8)
            };

            button.Clicked += (_, _) =>
            {
                foreach (var item in _sectionButtons)
                {
                    item.BackgroundColor = Colors.White;
                    item.TextColor = Color.FromArgb("#172033");
                }

                button.BackgroundColor = Color.FromArgb("#1D4ED8");
                button.TextColor = Colors.White;
                // The actions are async void methods, so this handler returns before the section
                // has loaded. The _sectionLoad check keeps overlapping clicks from mixing their
                // content.
                action();
            };

            _sectionButtons.Add(button);
            return button;
        }

        /// <summary>
        /// The four awaits run one after another. If one throws, the lists before it are already
        /// replaced and the lists after it keep their old contents.
        /// </summary>
        private async Task LoadLookupsAsync()
        {
            _drivers = (await _database.GetDriversAsync()).ToList();
            _transports = (await _database.GetTransportsAsync()).ToList();
            _routes = (await _database.GetRoutesAsync()).ToList();
            _flights = (await _database.GetFlightsAsync()).ToList();
        }

        /// <summary>
        /// An async void wrapper that fits the Action a section button expects. Failures inside are
        /// caught by RunSafelyAsync within the loader.
        /// </summary>
        private async void ShowDriversSection()
        {
            await LoadDriversSectionAsync();
        }

        /// <summary>
        /// Also called again after each successful add, save or delete, which rebuilds the list,
        /// the form and the count from fresh data.
        /// </summary>
        private async Task LoadDriversSectionAsync()
        {
            // Cleared before any await, so the previous section disappears at once while the new
            // data loads.
            _content.Children.Clear();
            // Example: Drivers is clicked and gets load 5, then Routes is clicked and gets load 6
            // before the drivers data arrives. The drivers loader then finds 5 != 6 at its check
            // and adds nothing.
            var load = ++_sectionLoad;
            await RunSafelyAsync(async () =>
            {
                // Refreshes the cached drivers as well, so the later picker in the transports
                // section sees changes made here.
                _drivers = (await _database.GetDriversAsync()).ToList();
                var recordsCount = await _database.GetDriversCountAsync();
                var list = CreateCollectionView(_drivers);
                var nameEntry = CreateEntry("Имя");
                var surnameEntry = CreateEntry("Фамилия");
                var patronimicEntry = CreateEntry("Отчество");
                // Captured by the handlers below. Each rebuild creates a new variable, so a reload
                // always starts with nothing selected.
                Driver? selected = null;

                // Copies the picked driver into the entries. Clearing the selection leaves the
                // entries as they are.
                list.SelectionChanged += (_, e) =>
                {
                    selected = e.CurrentSelection.FirstOrDefault() as Driver;
                    if (selected == null) return;
                    nameEntry.Text = selected.Name;
                    surnameEntry.Text = selected.Surname;
                    patronimicEntry.Text = selected.Patronimic;
                };

                // This check comes after the last await. Everything after it runs without
                // yielding, so no newer load can interleave before the controls are added.
                if (load != _sectionLoad) return;
                _content.Children.Add(CreateSectionTitle("Водители", recordsCount));
                _content.Children.Add(list);

                // Checked when the section is built. CreateActionButton checks CanEdit again when
                // a button is clicked.
                if (CanEdit)
                {
                    _content.Children.Add(CreateForm(
                        new[] { nameEntry, surnameEntry, patronimicEntry },
                        CreateCrudButtons(
                            async () =>
                            {
                                // Entries that are null, empty or whitespace-only fail, so every
                                // field needs visible text.
                                if (!ValidateRequired(nameEntry, surnameEntry, patronimicEntry))
                                {
                                    await DisplayAlertAsync("Проверка", "Заполните все поля.", "OK");
                                    return;
                                }

                                await _database.AddDriverAsync(new Driver
                                {
                                    Name = nameEntry.Text.Trim(),
                                    Surname = surnameEntry.Text.Trim(),
                                    Patronimic = patronimicEntry.Text.Trim()
                                });
                                ClearEntries(nameEntry, surnameEntry, patronimicEntry);
                                await LoadDriversSectionAsync();
                            },
                            async () =>
                            {
                                if (selected == null || !ValidateRequired(nameEntry, surnameEntry, patronimicEntry))
                                {
                                    await DisplayAlertAsync("Проверка", "Выберите запись и заполните все поля.", "OK");
                                    return;
                                }

                                // The selected object from _drivers is edited in place and passed
                                // whole to UpdateDriverAsync, and its DriverId picks the row to
                                // change.
                                selected.Name = nameEntry.Text.Trim();
                                selected.Surname = surnameEntry.Text.Trim();
                                selected.Patronimic = patronimicEntry.Text.Trim();
                                await _database.UpdateDriverAsync(selected);
                                await LoadDriversSectionAsync();
                            },
                            async () =>
                            {
                                if (selected == null)
                                {
                                    await DisplayAlertAsync("Проверка", "Выберите запись.", "OK");
                                    return;
                                }

                                // The delete uses only the id. The reload that follows rebuilds
                                // the list without the removed row.
                                await _database.DeleteDriverAsync(selected.DriverId);
                                await LoadDriversSectionAsync();
                            })));
                }
            });
        }

        /// <summary>
        /// Same async void wrapper as the drivers section, used by its section button.
        /// </summary>
        private async void ShowTransportsSection()
        {
            await LoadTransportsSectionAsync();
        }

        private async Task LoadTransportsSectionAsync()
        {
            _content.Children.Clear();
            var load = ++_sectionLoad;
            await RunSafelyAsync(async () =>
            {
                // Refreshes all four lists, so the driver picker also shows drivers added in the
                // drivers section.
                await LoadLookupsAsync();
                var recordsCount = await _database.GetTransportsCountAsync();
                var list = CreateCollectionView(_transports);
                var branchEntry = CreateEntry("Филиал");
                var modelEntry = CreateEntry("Модель");
                var plateEntry = CreateEntry("Госномер");
                // CreatePicker copies the list but not the objects, so a Driver found in _drivers
                // is the same object as an item of the picker.
                var driverPicker = CreatePicker("Водитель", _drivers);
                AppTransport? selected = null;

                list.SelectionChanged += (_, e) =>
                {
                    selected = e.CurrentSelection.FirstOrDefault() as AppTransport;
                    if (selected == null) return;
                    branchEntry.Text = selected.Branch;
                    modelEntry.Text = selected.Model;
                    plateEntry.Text = selected.LicensePlateNumber;
                    // A transport whose DriverId is null matches no driver, so the picker
                    // selection becomes null and no driver is shown.
                    driverPicker.SelectedItem = _drivers.FirstOrDefault(driver => driver.DriverId == selected.DriverId);
                };

                if (load != _sectionLoad) return;
                _content.Children.Add(CreateSectionTitle("Транспорт", recordsCount));
                _content.Children.Add(list);

                if (CanEdit)
                {
                    // Created only inside the CanEdit branch, so a read-only session never sees
                    // it. Its handler does not check CanEdit again.
                    var assignButton = new Button
                    {
                        Text = "Назначить водителя процедурой",
                        BackgroundColor = Color.FromArgb("#0F766E"),
                        TextColor = Colors.White,
                        CornerRadius = 8
                    };
                    assignButton.Clicked += async (_, _) =>
                    {
                        // Both a transport in the list and a driver in the picker are required
                        // before the database call.
                        if (selected == null || driverPicker.SelectedItem is not Driver driver)
                        {
                            await DisplayAlertAsync("Проверка", "Выберите транспорт и водителя.", "OK");
                            return;
                        }

                        // A failing database call is shown by this RunSafelyAsync. The reload uses
                        // its own RunSafelyAsync, so its failures are reported there.
                        await RunSafelyAsync(async () =>
                        {
                            await _database.AssignDriverToTransportAsync(selected.TransportId, driver.DriverId);
                            await LoadTransportsSectionAsync();
                        });
                    };

                    // Declared as View[] because the form mixes Entry and Picker controls.
                    _content.Children.Add(CreateForm(
                        new View[] { branchEntry, modelEntry, plateEntry, driverPicker },
                        CreateCrudButtons(
                            async () =>
                            {
                                if (!ValidateRequired(branchEntry, modelEntry, plateEntry))
                                {
                                    await DisplayAlertAsync("Проверка", "Заполните филиал, модель и госномер.", "OK");
                                    return;
                                }

                                // The driver is optional. With no driver picked, DriverId is
                                // stored as null.
                                await _database.AddTransportAsync(new AppTransport
                                {
                                    Branch = branchEntry.Text.Trim(),
                                    Model = modelEntry.Text.Trim(),
                                    LicensePlateNumber = plateEntry.Text.Trim(),
                                    DriverId = (driverPicker.SelectedItem as Driver)?.DriverId
                                });
                                await LoadTransportsSectionAsync();
                            },
                            async () =>
                            {
                                if (selected == null || !ValidateRequired(branchEntry, modelEntry, plateEntry))
                                {
                                    await DisplayAlertAsync("Проверка", "Выберите запись и заполните обязательные поля.", "OK");
                                    return;
                                }

                                selected.Branch = branchEntry.Text.Trim();
                                selected.Model = modelEntry.Text.Trim();
                                selected.LicensePlateNumber = plateEntry.Text.Trim();
                                // Saving with no driver picked sets DriverId to null on the
                                // selected transport.
                                selected.DriverId = (driverPicker.SelectedItem as Driver)?.DriverId;
                                await _database.UpdateTransportAsync(selected);
                                await LoadTransportsSectionAsync();
                            },
                            async () =>
                            {
                                if (selected == null)
                                {
                                    await DisplayAlertAsync("Проверка", "Выберите запись.", "OK");
                                    return;
                                }

                                await _database.DeleteTransportAsync(selected.TransportId);
                                await LoadTransportsSectionAsync();
                            },
                            assignButton)));
                }
            });
        }

        /// <summary>
        /// Async void wrapper for the routes section button.
        /// </summary>
        private async void ShowRoutesSection()
        {
            await LoadRoutesSectionAsync();
        }

        private async Task LoadRoutesSectionAsync()
        {
            _content.Children.Clear();
            var load = ++_sectionLoad;
            await RunSafelyAsync(async () =>
            {
                // Refreshes only the routes cache. The transport and flight lists stay as they
                // were last loaded.
                _routes = (await _database.GetRoutesAsync()).ToList();
                var recordsCount = await _database.GetRoutesCountAsync();
                var list = CreateCollectionView(_routes);
                var routeNameEntry = CreateEntry("Название маршрута");
                TransitRoute? selected = null;

                list.SelectionChanged += (_, e) =>
                {
                    // Unlike the other sections, the text is always assigned, so clearing the
                    // selection also empties the entry.
                    selected = e.CurrentSelection.FirstOrDefault() as TransitRoute;
                    routeNameEntry.Text = selected?.RouteName;
                };

                if (load != _sectionLoad) return;
                _content.Children.Add(CreateSectionTitle("Маршруты", recordsCount));
                _content.Children.Add(list);

                if (CanEdit)
                {
                    _content.Children.Add(CreateForm(
                        new[] { routeNameEntry },
                        CreateCrudButtons(
                            async () =>
                            {
                                // Whitespace-only names fail the check.
                                if (!ValidateRequired(routeNameEntry))
                                {
                                    await DisplayAlertAsync("Проверка", "Введите название маршрута.", "OK");
                                    return;
                                }

                                await _database.AddRouteAsync(new TransitRoute { RouteName = routeNameEntry.Text.Trim() });
                                await LoadRoutesSectionAsync();
                            },
                            async () =>
                            {
                                if (selected == null || !ValidateRequired(routeNameEntry))
                                {
                                    await DisplayAlertAsync("Проверка", "Выберите запись и заполните название.", "OK");
                                    return;
                                }

                                selected.RouteName = routeNameEntry.Text.Trim();
                                await _database.UpdateRouteAsync(selected);
                                await LoadRoutesSectionAsync();
                            },
                            async () =>
                            {
                                if (selected == null)
                                {
                                    await DisplayAlertAsync("Проверка", "Выберите запись.", "OK");
                                    return;
                                }

                                await _database.DeleteRouteAsync(selected.RouteId);
                                await LoadRoutesSectionAsync();
                            })));
                }
            });
        }

        /// <summary>
        /// Async void wrapper for the flights section button.
        /// </summary>
        private async void ShowFlightsSection()
        {
            await LoadFlightsSectionAsync();
        }

        private async Task LoadFlightsSectionAsync()
        {
            _content.Children.Clear();
            var load = ++_sectionLoad;
            await RunSafelyAsync(async () =>
            {
                // All four lists are refreshed because the form needs transports and routes for
                // its pickers and the list shows the flights.
                await LoadLookupsAsync();
                var recordsCount = await _database.GetFlightsCountAsync();
                var list = CreateCollectionView(_flights);
                // The placeholder shows the expected layout, while TimeSpan.TryParse in
                // CreateFlightFromFormAsync also accepts other forms.
                var durationEntry = CreateEntry("Длительность HH:mm:ss");
                var transportPicker = CreatePicker("Транспорт", _transports);
                var routePicker = CreatePicker("Маршрут", _routes);
                TransportFlight? selected = null;

                list.SelectionChanged += (_, e) =>
                {
                    selected = e.CurrentSelection.FirstOrDefault() as TransportFlight;
                    if (selected == null) return;
                    // The constant format "c" keeps the days, e.g. 1.02:00:00, and TimeSpan.TryParse
                    // reads it back, so saving the text unchanged stores the same duration.
                    durationEntry.Text = selected.Duration.ToString("c");
                    // Matching by id keeps the pickers on the current objects. A transport or
                    // route missing from the cache leaves that picker with no selection.
                    transportPicker.SelectedItem = _transports.FirstOrDefault(transport => transport.TransportId == selected.TransportId);
                    routePicker.SelectedItem = _routes.FirstOrDefault(route => route.RouteId == selected.RouteId);
                };

                if (load != _sectionLoad) return;
                _content.Children.Add(CreateSectionTitle("Рейсы", recordsCount));
                _content.Children.Add(list);

                if (CanEdit)
                {
                    _content.Children.Add(CreateForm(
                        new View[] { durationEntry, transportPicker, routePicker },
                        CreateCrudButtons(
                            async () =>
                            {
                                // CreateFlightFromFormAsync has already shown its own alert when
                                // it returns null, so this path just stops.
                                var flight = await CreateFlightFromFormAsync(durationEntry, transportPicker, routePicker);
                                if (flight == null) return;
                                await _database.AddFlightAsync(flight);
                                await LoadFlightsSectionAsync();
                            },
                            async () =>
                            {
                                // The form is parsed before the selection is checked. When the
                                // form is invalid, the helper's alert is shown first and then the
                                // alert below.
                                var flight = await CreateFlightFromFormAsync(durationEntry, transportPicker, routePicker);
                                if (selected == null || flight == null)
                                {
                                    await DisplayAlertAsync("Проверка", "Выберите рейс и заполните поля.", "OK");
                                    return;
                                }

                                // A new object is built from the form, and it takes the id of the
                                // selected flight so the update targets that row.
                                flight.FlightId = selected.FlightId;
                                await _database.UpdateFlightAsync(flight);
                                await LoadFlightsSectionAsync();
                            },
                            async () =>
                            {
                                if (selected == null)
                                {
                                    await DisplayAlertAsync("Проверка", "Выберите запись.", "OK");
                                    return;
                                }

                                // Only the id of the selected flight is sent.
                                await _database.DeleteFlightAsync(selected.FlightId);
                                await LoadFlightsSectionAsync();
                            })));
                }
            });
        }

        /// <summary>
        /// Builds a read-only view with no add, save or delete form for any role. It clears,
        /// numbers and checks its load like the other sections, but it is not split into a separate
        /// Task method.
        /// </summary>
        private async void ShowFlightInfoSection()
        {
            _content.Children.Clear();
            var load = ++_sectionLoad;
            await RunSafelyAsync(async () =>
            {
                // Refreshes the lists so the route filter offers the current routes.
                await LoadLookupsAsync();
                var routePicker = CreatePicker("Фильтр по маршруту", _routes);
                // The unfiltered rows come first. The count below is requested separately, so it
                // is not taken from these rows.
                var flightInfo = await _database.GetFlightInfoAsync();
                var recordsCount = await _database.GetFlightInfoCountAsync();
                var list = CreateCollectionView(flightInfo);
                var allButton = new Button
                {
                    Text = "Все рейсы",
                    BackgroundColor = Color.FromArgb("#1D4ED8"),
                    TextColor = Colors.White,
                    CornerRadius = 8
                };
                var byRouteButton = new Button
                {
                    Text = "По выбранному маршруту",
                    BackgroundColor = Color.FromArgb("#0F766E"),
                    TextColor = Colors.White,
                    CornerRadius = 8
                };

                // Both filter buttons replace only the list source. The title keeps the count
                // loaded with the section.
                allButton.Clicked += async (_, _) => await RunSafelyAsync(async () => list.ItemsSource = await _database.GetFlightInfoAsync());
                byRouteButton.Clicked += async (_, _) =>
                {
                    // Filtering needs a route from the picker. Without one, only an alert is
                    // shown.
                    if (routePicker.SelectedItem is not TransitRoute route)
                    {
                        await DisplayAlertAsync("Проверка", "Выберите маршрут.", "OK");
                        return;
                    }

                    await RunSafelyAsync(async () => list.ItemsSource = await _database.GetFlightsByRouteAsync(route.RouteId));
                };

                // Same stale-load check as the other sections. The filter panel goes above the
                // list.
                if (load != _sectionLoad) return;
                _content.Children.Add(CreateSectionTitle("Информация о рейсах", recordsCount));
                _content.Children.Add(new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 1,
                    Stroke = Color.FromArgb("#D7DEE8"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                    Padding = 12,
                    Content = new VerticalStackLayout
                    {
                        Spacing = 10,
                        Children =
                        {
                            routePicker,
                            new HorizontalStackLayout
                            {
                                Spacing = 8,
                                Children = { allButton, byRouteButton }
                            }
                        }
                    }
                });
                _content.Children.Add(list);
            });
        }

        /// <summary>
        /// Checks the duration first and then both pickers. It shows an alert and returns null at
        /// the first failure, and it never touches the database.
        /// </summary>
        private async Task<TransportFlight?> CreateFlightFromFormAsync(Entry durationEntry, Picker transportPicker, Picker routePicker)
        {
            // Null or unparsable text fails, and so do zero and negative values. Under
            // TimeSpan.TryParse, "01:30" gives 1 hour 30 minutes and a bare "5" gives 5 days,
            // which passes.
            if (!TimeSpan.TryParse(durationEntry.Text, out var duration) || duration <= TimeSpan.Zero)
            {
                await DisplayAlertAsync("Проверка", "Длительность должна быть больше 00:00:00 в формате HH:mm:ss.", "OK");
                return null;
            }

            // Both pickers must hold items of the expected types. Either picker being empty gives
            // the same alert.
            if (transportPicker.SelectedItem is not AppTransport transport ||
                routePicker.SelectedItem is not TransitRoute route)
            {
                await DisplayAlertAsync("Проверка", "Выберите транспорт и маршрут.", "OK");
                return null;
            }

            return new TransportFlight
            {
                Duration = duration,
                TransportId = transport.TransportId,
                RouteId = route.RouteId
            };
        }

        /// <summary>
        /// Example: text "Рейсы" and count 3 produce "Рейсы: 3 записи", using GetRecordsWord for
        /// the last word.
        /// </summary>
        private static Border CreateSectionTitle(string text, int recordsCount)
        {
            return new Border
            {
                BackgroundColor = Color.FromArgb("#E8EEF6"),
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(14, 10),
                Content = new Label
                {
                    Text = $"{text}: {recordsCount} {GetRecordsWord(recordsCount)}",
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#172033")
                }
            };
        }

        /// <summary>
        /// Picks the Russian plural form of the word for the count. Last two digits 11 to 14 always
        /// use the many form. Otherwise a last digit of 1 takes the singular and 2 to 4 the few
        /// form. Examples: 21 gives the singular, 112 the many form, 3 the few form and 0 the many
        /// form.
        /// </summary>
        private static string GetRecordsWord(int count)
        {
            var tail = count % 100;
            if (tail is >= 11 and <= 14) return "записей";

            return (count % 10) switch
            {
                1 => "запись",
                >= 2 and <= 4 => "записи",
                _ => "записей"
            };
        }

        /// <summary>
        /// Every text field shares these colors. Callers set anything extra, such as IsPassword.
        /// </summary>
        private static Entry CreateEntry(string placeholder)
        {
            return new Entry
            {
                Placeholder = placeholder,
                BackgroundColor = Colors.White,
                TextColor = Color.FromArgb("#172033"),
                PlaceholderColor = Color.FromArgb("#7B8794")
            };
        }

        /// <summary>
        /// The list is copied, so later changes to a cached list do not reach an open picker. With
        /// no display binding, each item is shown by its ToString text.
        /// </summary>
        private static Picker CreatePicker<T>(string title, IReadOnlyList<T> items)
        {
            return new Picker
            {
                Title = title,
                ItemsSource = items.ToList(),
                BackgroundColor = Colors.White,
                TextColor = Color.FromArgb("#172033"),
                TitleColor = Color.FromArgb("#7B8794")
            };
        }

        /// <summary>
        /// Used for every section list, so each row shows its item's string form.
        /// </summary>
        private static CollectionView CreateCollectionView<T>(IEnumerable<T> items)
        {
            // The source is a copy of the given sequence. Single selection feeds the
            // SelectionChanged handlers, and the empty view text shows when there are no rows.
            return new CollectionView
            {
                ItemsSource = items.ToList(),
                SelectionMode = SelectionMode.Single,
                EmptyView = "Нет данных",
                MinimumHeightRequest = 220,
                ItemTemplate = new DataTemplate(() =>
                {
                    var label = new Label
                    {
                        FontSize = 15,
                        TextColor = Color.FromArgb("#172033"),
                        LineBreakMode = LineBreakMode.WordWrap
                    };
                    // The path "." binds the label to the item itself rather than to one of its
                    // properties.
                    label.SetBinding(Label.TextProperty, ".");

                    // A bottom margin of 8 separates the row cards.
                    return new Border
                    {
                        BackgroundColor = Colors.White,
                        StrokeThickness = 1,
                        Stroke = Color.FromArgb("#D7DEE8"),
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                        Margin = new Thickness(0, 0, 0, 8),
                        Padding = 12,
                        Content = label
                    };
                })
            };
        }

        /// <summary>
        /// Adds the fields in the given order and then the button row, all inside one bordered
        /// card.
        /// </summary>
        private static Border CreateForm(IReadOnlyList<View> fields, HorizontalStackLayout buttons)
        {
            var layout = new VerticalStackLayout { Spacing = 10 };
            foreach (var field in fields) layout.Children.Add(field);
            layout.Children.Add(buttons);

            return new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 1,
                Stroke = Color.FromArgb("#D7DEE8"),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Padding = 12,
                Content = layout
            };
        }

        /// <summary>
        /// The buttons always come in the same order of add, save and delete. An optional extra
        /// button, such as the driver assignment, goes last.
        /// </summary>
        private HorizontalStackLayout CreateCrudButtons(Func<Task> add, Func<Task> update, Func<Task> delete, Button? extra = null)
        {
            var buttons = new HorizontalStackLayout { Spacing = 8 };
            buttons.Children.Add(CreateActionButton("Добавить", "#1D4ED8", add));
            buttons.Children.Add(CreateActionButton("Сохранить", "#0F766E", update));
            buttons.Children.Add(CreateActionButton("Удалить", "#B42318", delete));
            if (extra != null) buttons.Children.Add(extra);
            return buttons;
        }

        /// <summary>
        /// Wraps an add, save or delete action in a colored button whose click checks the role and
        /// then runs the action.
        /// </summary>
        private Button CreateActionButton(string text, string color, Func<Task> action)
        {
            var button = new Button
            {
                Text = text,
                BackgroundColor = Color.FromArgb(color),
                TextColor = Colors.White,
                CornerRadius = 8
            };

            button.Clicked += async (_, _) =>
            {
                // Checked at click time, so the check uses the session current when the user acts.
                if (!CanEdit)
                {
                    await DisplayAlertAsync("Доступ запрещен", "Менеджер может только читать данные.", "OK");
                    return;
                }

                // Any exception from the action ends as an error alert, not as a crash of the
                // handler.
                await RunSafelyAsync(action);
            };

            return button;
        }

        /// <summary>
        /// Returns true for an empty list of entries, because All is true on an empty sequence.
        /// </summary>
        private static bool ValidateRequired(params Entry[] entries)
        {
            return entries.All(entry => !string.IsNullOrWhiteSpace(entry.Text));
        }

        /// <summary>
        /// Sets each entry to an empty string rather than null.
        /// </summary>
        private static void ClearEntries(params Entry[] entries)
        {
            foreach (var entry in entries) entry.Text = string.Empty;
        }

        /// <summary>
        /// Catches any exception thrown by the action and shows its message. Calls can nest: a
        /// reload started inside an action reports its own failure, so the outer call sees no
        /// exception.
        /// </summary>
        private async Task RunSafelyAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                await DisplayAlertAsync("Ошибка", ex.Message, "OK");
            }
        }
    }
}
