/*
 * Provides PostgreSQL access for the transport app: login checks, row counts,
 * create/read/update/delete for drivers, transports, routes and flights, and two read-only flight
 * reports. Every public method opens its own pooled connection from the single shared data source
 * and releases it when it returns, so calls are independent and need no particular order. Inserts
 * first move the table's serial sequence past the current maximum key and then insert with a
 * returning clause to get the new id. Deleting a driver, transport or route runs in one
 * transaction that first nulls the rows pointing at it and then deletes it.
 */
using Npgsql;
using TransportMauiApp.Models;

namespace TransportMauiApp.Services;

public sealed class DatabaseService
{
    /// <summary>
    /// Fallback connection settings, used only when the environment variable is unset; Search Path
    /// picks the schema that unqualified table names resolve against, and Include Error Detail lets
    /// server error details reach the exceptions Npgsql throws.
    /// </summary>
    private const string ConnectionString =
        "Host=db.example;Port=5432;Database=dbwork;Username=app_user;Password=<DB_PASSWORD>;Search Path=app_user;Include Error Detail=true";

    // TRANSPORT_DB_CONNECTION, when set, replaces the built-in connection string.
    private readonly NpgsqlDataSource _dataSource =
        NpgsqlDataSource.Create(Environment.GetEnvironmentVariable("TRANSPORT_DB_CONNECTION") ?? ConnectionString);

    /// <summary>
    /// Returns a session only when the login exists and the password verifies; an unknown login and
    /// a wrong password both yield null, so the caller cannot tell them apart.
    /// </summary>
    public async Task<UserSession?> AuthenticateAsync(string login, string password)
    {
        // Disposed by await using at method exit, which hands the connection back to the data
        // source's pool rather than closing the physical link.
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var command = new NpgsqlCommand(
            """
            select u.user_id, u.login, u.password, u.role_id, coalesce(r.role_name, '')
            from users u
            left join role r on r.role_id = u.role_id
            where u.login = @login
            """,
            connection);

        // The login is bound as a parameter, never spliced into the SQL text, and is matched
        // exactly as stored.
        command.Parameters.AddWithValue("login", login);

        await using var reader = await command.ExecuteReaderAsync();
        // No row means no such login; the reader is left on the first row otherwise, so only the
        // first match is used.
        if (!await reader.ReadAsync())
        {
            return null;
        }

        // Column 2 holds the stored hash, not a plain password; it is compared through BCrypt,
        // never with string equality.
        var storedPassword = reader.GetString(2);
        var passwordMatches = false;

        // Verify can throw, for example when the stored value is not in a hash format it can
        // parse; any such exception is treated as a failed match instead of reaching the caller.
        try
        {
            passwordMatches =
                BCrypt.Net.BCrypt.Verify(password, storedPassword, hashType: BCrypt.Net.HashType.SHA256);
        }
        catch (Exception)
        {
            passwordMatches = false;
        }

        if (!passwordMatches)
        {
            return null;
        }

        // The reader is still positioned on the same row, so the remaining columns can be read
        // after verification; RoleName is never DBNull because the query coalesces it to an empty
        // string.
        return new UserSession
        {
            UserId = reader.GetInt32(0),
            Login = reader.GetString(1),
            RoleId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
            RoleName = reader.GetString(4)
        };
    }

    /// <summary>
    /// Each count runs its own query on a fresh connection; PostgreSQL returns count(*) as bigint,
    /// which GetCountAsync narrows to int.
    /// </summary>
    public Task<int> GetDriversCountAsync() => GetCountAsync("select count(*) from driver");
    public Task<int> GetTransportsCountAsync() => GetCountAsync("select count(*) from transport");
    public Task<int> GetRoutesCountAsync() => GetCountAsync("select count(*) from route");
    public Task<int> GetFlightsCountAsync() => GetCountAsync("select count(*) from transport_flight");
    /// <summary>
    /// Counts rows of a view rather than a table, so it reflects whatever rows flight_info_view
    /// produces, which can differ from the transport_flight count.
    /// </summary>
    public Task<int> GetFlightInfoCountAsync() => GetCountAsync("select count(*) from flight_info_view");

    /// <summary>
    /// Returns every driver ordered by key; an empty table gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<Driver>> GetDriversAsync()
    {
        var result = new List<Driver>();
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var command = new NpgsqlCommand(
            """
            select driver_id, name, surname, patronimic
            from driver
            order by driver_id
            """,
            connection);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new Driver
            {
                DriverId = reader.GetInt32(0),
                Name = reader.GetString(1),
                Surname = reader.GetString(2),
                Patronimic = reader.GetString(3)
            });
        }

        return result;
    }

    /// <summary>
    /// Returns the key the database assigned to the new row; the DriverId on the passed object is
    /// ignored and not updated.
    /// </summary>
    public async Task<int> AddDriverAsync(Driver driver)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        // Resyncs the sequence first so the insert's default key cannot collide with a row added
        // with an explicit id: if the largest driver_id is 7, the next generated id becomes 8.
        await SyncSerialSequenceAsync(connection, "driver");

        await using var command = new NpgsqlCommand(
            """
            insert into driver (name, surname, patronimic)
            values (@name, @surname, @patronimic)
            returning driver_id
            """,
            connection);

        command.Parameters.AddWithValue("name", driver.Name);
        command.Parameters.AddWithValue("surname", driver.Surname);
        command.Parameters.AddWithValue("patronimic", driver.Patronimic);

        // The returning clause makes the insert produce a single scalar, the new driver_id.
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Matches on DriverId; if no row has that id nothing changes and no error is raised.
    /// </summary>
    public async Task UpdateDriverAsync(Driver driver)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var command = new NpgsqlCommand(
            """
            update driver
            set name = @name, surname = @surname, patronimic = @patronimic
            where driver_id = @driver_id
            """,
            connection);

        command.Parameters.AddWithValue("driver_id", driver.DriverId);
        command.Parameters.AddWithValue("name", driver.Name);
        command.Parameters.AddWithValue("surname", driver.Surname);
        command.Parameters.AddWithValue("patronimic", driver.Patronimic);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteDriverAsync(int driverId)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        // Both statements share this transaction so the driver is never left half-removed: either
        // the references are cleared and the row deleted, or neither happens.
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // Detaches the driver from every transport first, leaving those transports with no
            // driver, so no transport row still points at the deleted key.
            await ExecuteNonQueryAsync(connection, transaction,
                "update transport set driver_id = null where driver_id = @driver_id",
                command => command.Parameters.AddWithValue("driver_id", driverId));
            await ExecuteNonQueryAsync(connection, transaction,
                "delete from driver where driver_id = @driver_id",
                command => command.Parameters.AddWithValue("driver_id", driverId));
            await transaction.CommitAsync();
        }
        catch
        {
            // Rolls back explicitly and rethrows the original exception unchanged, so callers see
            // the real failure.
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task<IReadOnlyList<AppTransport>> GetTransportsAsync()
    {
        var result = new List<AppTransport>();
        await using var connection = await _dataSource.OpenConnectionAsync();
        // In PostgreSQL, || yields null if any operand is null, so a transport with no driver, or
        // a driver missing any name part, gets an empty full name from coalesce rather than a
        // partial one.
        await using var command = new NpgsqlCommand(
            """
            select t.transport_id, t.branch, t.model, t.license_plate_number, t.driver_id,
                   coalesce(d.surname || ' ' || d.name || ' ' || d.patronimic, '')
            from transport t
            left join driver d on d.driver_id = t.driver_id
            order by t.transport_id
            """,
            connection);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new AppTransport
            {
                TransportId = reader.GetInt32(0),
                Branch = reader.GetString(1),
                Model = reader.GetString(2),
                LicensePlateNumber = reader.GetString(3),
                DriverId = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                DriverFullName = reader.GetString(5)
            });
        }

        return result;
    }

    public async Task<int> AddTransportAsync(AppTransport transport)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        // Same sequence resync as for drivers, here against transport_id; with an empty table the
        // next id becomes 1.
        await SyncSerialSequenceAsync(connection, "transport");

        await using var command = new NpgsqlCommand(
            """
            insert into transport (branch, model, license_plate_number, driver_id)
            values (@branch, @model, @license_plate_number, @driver_id)
            returning transport_id
            """,
            connection);

        // Shares the branch, model, plate and driver parameters with the update so both statements
        // bind them the same way.
        AddTransportParameters(command, transport);
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    public async Task UpdateTransportAsync(AppTransport transport)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var command = new NpgsqlCommand(
            """
            update transport
            set branch = @branch,
                model = @model,
                license_plate_number = @license_plate_number,
                driver_id = @driver_id
            where transport_id = @transport_id
            """,
            connection);

        // Only the update needs the key; AddTransportParameters adds the rest, and parameter order
        // does not matter because they are bound by name.
        command.Parameters.AddWithValue("transport_id", transport.TransportId);
        AddTransportParameters(command, transport);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteTransportAsync(int transportId)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // Flights that used this transport keep existing with no transport, instead of being
            // deleted along with it.
            await ExecuteNonQueryAsync(connection, transaction,
                "update transport_flight set transport_id = null where transport_id = @transport_id",
                command => command.Parameters.AddWithValue("transport_id", transportId));
            await ExecuteNonQueryAsync(connection, transaction,
                "delete from transport where transport_id = @transport_id",
                command => command.Parameters.AddWithValue("transport_id", transportId));
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Delegates to a database procedure through the single-connection helper, so it runs without
    /// an explicit transaction from this side.
    /// </summary>
    public async Task AssignDriverToTransportAsync(int transportId, int driverId)
    {
        await ExecuteNonQueryAsync(
            "call assign_driver_to_transport(@p_transport_id, @p_driver_id)",
            command =>
            {
                command.Parameters.AddWithValue("p_transport_id", transportId);
                command.Parameters.AddWithValue("p_driver_id", driverId);
            });
    }

    public async Task<IReadOnlyList<TransitRoute>> GetRoutesAsync()
    {
        var result = new List<TransitRoute>();
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var command = new NpgsqlCommand(
            """
            select route_id, route_name
            from route
            order by route_id
            """,
            connection);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new TransitRoute
            {
                RouteId = reader.GetInt32(0),
                RouteName = reader.GetString(1)
            });
        }

        return result;
    }

    public async Task<int> AddRouteAsync(TransitRoute route)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        // Sequence resync against route_id, so the inserted route gets a key above every existing
        // one.
        await SyncSerialSequenceAsync(connection, "route");

        await using var command = new NpgsqlCommand(
            """
            insert into route (route_name)
            values (@route_name)
            returning route_id
            """,
            connection);

        command.Parameters.AddWithValue("route_name", route.RouteName);
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    public async Task UpdateRouteAsync(TransitRoute route)
    {
        await ExecuteNonQueryAsync(
            "update route set route_name = @route_name where route_id = @route_id",
            command =>
            {
                command.Parameters.AddWithValue("route_id", route.RouteId);
                command.Parameters.AddWithValue("route_name", route.RouteName);
            });
    }

    /// <summary>
    /// Clears both kinds of reference to the route, flights and route points, inside one
    /// transaction before deleting it; a failure in any of the three steps undoes all of them.
    /// </summary>
    public async Task DeleteRouteAsync(int routeId)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            await ExecuteNonQueryAsync(connection, transaction,
                "update transport_flight set route_id = null where route_id = @route_id",
                command => command.Parameters.AddWithValue("route_id", routeId));
            await ExecuteNonQueryAsync(connection, transaction,
                "update route_point set route_id = null where route_id = @route_id",
                command => command.Parameters.AddWithValue("route_id", routeId));
            await ExecuteNonQueryAsync(connection, transaction,
                "delete from route where route_id = @route_id",
                command => command.Parameters.AddWithValue("route_id", routeId));
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task<IReadOnlyList<TransportFlight>> GetFlightsAsync()
    {
        var result = new List<TransportFlight>();
        await using var connection = await _dataSource.OpenConnectionAsync();
        // Column order here must match the fixed indexes in ReadFlight; the two coalesced labels
        // give empty strings when a flight has no transport or no route.
        await using var command = new NpgsqlCommand(
            """
            select tf.flight_id, tf.duration, tf.transport_id, tf.route_id,
                   coalesce(t.model || ' ' || t.license_plate_number, ''),
                   coalesce(r.route_name, '')
            from transport_flight tf
            left join transport t on t.transport_id = tf.transport_id
            left join route r on r.route_id = tf.route_id
            order by tf.flight_id
            """,
            connection);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(ReadFlight(reader));
        }

        return result;
    }

    public async Task<int> AddFlightAsync(TransportFlight flight)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        // Sequence resync against flight_id before inserting.
        await SyncSerialSequenceAsync(connection, "transport_flight");

        await using var command = new NpgsqlCommand(
            """
            insert into transport_flight (duration, transport_id, route_id)
            values (@duration, @transport_id, @route_id)
            returning flight_id
            """,
            connection);

        AddFlightParameters(command, flight);
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Rewrites all three columns; a null TransportId or RouteId in the object clears that link in
    /// the row.
    /// </summary>
    public async Task UpdateFlightAsync(TransportFlight flight)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var command = new NpgsqlCommand(
            """
            update transport_flight
            set duration = @duration,
                transport_id = @transport_id,
                route_id = @route_id
            where flight_id = @flight_id
            """,
            connection);

        command.Parameters.AddWithValue("flight_id", flight.FlightId);
        AddFlightParameters(command, flight);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteFlightAsync(int flightId)
    {
        // Flights are referenced by nothing this service touches, so a single statement without a
        // transaction is enough.
        await ExecuteNonQueryAsync(
            "delete from transport_flight where flight_id = @flight_id",
            command => command.Parameters.AddWithValue("flight_id", flightId));
    }

    /// <summary>
    /// Reads the prebuilt view as is; the columns are read as non-null strings and a TimeSpan,
    /// mirroring the view's output.
    /// </summary>
    public async Task<IReadOnlyList<FlightInfo>> GetFlightInfoAsync()
    {
        var result = new List<FlightInfo>();
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var command = new NpgsqlCommand(
            """
            select flight_id, duration, route_name, model, license_plate_number, driver_fio
            from flight_info_view
            order by flight_id
            """,
            connection);

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new FlightInfo
            {
                FlightId = reader.GetInt32(0),
                Duration = reader.GetTimeSpan(1),
                RouteName = reader.GetString(2),
                Model = reader.GetString(3),
                LicensePlateNumber = reader.GetString(4),
                DriverFio = reader.GetString(5)
            });
        }

        return result;
    }

    public async Task<IReadOnlyList<FlightInfo>> GetFlightsByRouteAsync(int routeId)
    {
        var result = new List<FlightInfo>();
        await using var connection = await _dataSource.OpenConnectionAsync();
        // The inner join on the parameter gives every row the same route name, and if routeId
        // matches no route the join produces no rows, so the result is empty.
        await using var command = new NpgsqlCommand(
            """
            select f.flight_id, f.duration, r.route_name, f.model, f.license_plate_number, f.driver_full_name
            from get_flights_by_route(@p_route_id) f
            join route r on r.route_id = @p_route_id
            order by f.flight_id
            """,
            connection);

        // A single parameter serves both the function argument and the join condition.
        command.Parameters.AddWithValue("p_route_id", routeId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new FlightInfo
            {
                FlightId = reader.GetInt32(0),
                Duration = reader.GetTimeSpan(1),
                RouteName = reader.GetString(2),
                Model = reader.GetString(3),
                LicensePlateNumber = reader.GetString(4),
                DriverFio = reader.GetString(5)
            });
        }

        return result;
    }

    /// <summary>
    /// Relies on the column layout of the GetFlightsAsync query: 0 id, 1 duration, 2 and 3 nullable
    /// keys, 4 and 5 labels that are already coalesced.
    /// </summary>
    private static TransportFlight ReadFlight(NpgsqlDataReader reader)
    {
        return new TransportFlight
        {
            FlightId = reader.GetInt32(0),
            Duration = reader.GetTimeSpan(1),
            TransportId = reader.IsDBNull(2) ? null : reader.GetInt32(2),
            RouteId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
            TransportName = reader.GetString(4),
            RouteName = reader.GetString(5)
        };
    }

    /// <summary>
    /// Callers add any key parameter themselves; this fills only the columns shared by insert and
    /// update.
    /// </summary>
    private static void AddTransportParameters(NpgsqlCommand command, AppTransport transport)
    {
        command.Parameters.AddWithValue("branch", transport.Branch);
        command.Parameters.AddWithValue("model", transport.Model);
        command.Parameters.AddWithValue("license_plate_number", transport.LicensePlateNumber);
        // The cast to object is needed because int? and DBNull have no common type for ??; a null
        // DriverId is sent as SQL NULL.
        command.Parameters.AddWithValue("driver_id", transport.DriverId ?? (object)DBNull.Value);
    }

    private static void AddFlightParameters(NpgsqlCommand command, TransportFlight flight)
    {
        // Duration is bound from a TimeSpan, the same type ReadFlight reads it back as.
        command.Parameters.AddWithValue("duration", flight.Duration);
        command.Parameters.AddWithValue("transport_id", flight.TransportId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("route_id", flight.RouteId ?? (object)DBNull.Value);
    }

    /// <summary>
    /// Maps a fixed set of table names to fixed SQL so no caller-supplied text is ever spliced into
    /// a query; any other name throws ArgumentOutOfRangeException before touching the database.
    /// </summary>
    private static async Task SyncSerialSequenceAsync(NpgsqlConnection connection, string tableName)
    {
        var sql = tableName switch
        {
            "driver" => """
                select setval(
                    pg_get_serial_sequence('driver', 'driver_id'),
                    coalesce((select max(driver_id) from driver), 0) + 1,
                    false
                )
                """,
            "transport" => """
                select setval(
                    pg_get_serial_sequence('transport', 'transport_id'),
                    coalesce((select max(transport_id) from transport), 0) + 1,
                    false
                )
                """,
            "route" => """
                select setval(
                    pg_get_serial_sequence('route', 'route_id'),
                    coalesce((select max(route_id) from route), 0) + 1,
                    false
                )
                """,
            "transport_flight" => """
                select setval(
                    pg_get_serial_sequence('transport_flight', 'flight_id'),
                    coalesce((select max(flight_id) from transport_flight), 0) + 1,
                    false
                )
                """,
            _ => throw new ArgumentOutOfRangeException(nameof(tableName), tableName, "Sequence sync is not configured for this table.")
        };

        // Runs on the caller's connection but outside any transaction, immediately before the
        // caller's insert.
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Opens its own connection and runs one statement in autocommit; configure adds the parameters
    /// before execution.
    /// </summary>
    private async Task ExecuteNonQueryAsync(string sql, Action<NpgsqlCommand> configure)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        configure(command);
        await command.ExecuteNonQueryAsync();
    }

    private async Task<int> GetCountAsync(string sql)
    {
        await using var connection = await _dataSource.OpenConnectionAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        // Convert.ToInt32 narrows the bigint count and throws OverflowException if it exceeds
        // int.MaxValue.
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Transactional overload: it uses the caller's open connection and transaction and neither
    /// commits nor disposes them, leaving commit and rollback to the caller.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string sql,
        Action<NpgsqlCommand> configure)
    {
        // Enlisting the command in the transaction ties its effect to the caller's commit or
        // rollback.
        await using var command = new NpgsqlCommand(sql, connection, transaction);
        configure(command);
        await command.ExecuteNonQueryAsync();
    }
}
