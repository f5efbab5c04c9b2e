-- The schema of database dbwork that DatabaseService reads and writes, loaded as role app_user.
create schema if not exists app_user;
set search_path to app_user;

create table role (
    role_id serial primary key,
    role_name text not null
);

create table users (
    user_id serial primary key,
    login text not null unique,
    password text not null, -- a bcrypt hash
    role_id integer references role (role_id)
);

create table driver (
    driver_id serial primary key,
    name text not null,
    surname text not null,
    patronimic text not null
);

create table transport (
    transport_id serial primary key,
    branch text not null,
    model text not null,
    license_plate_number text not null,
    driver_id integer references driver (driver_id)
);

create table route (
    route_id serial primary key,
    route_name text not null
);

create table route_point (
    route_point_id serial primary key,
    route_id integer references route (route_id)
);

create table transport_flight (
    flight_id serial primary key,
    duration interval not null,
    transport_id integer references transport (transport_id),
    route_id integer references route (route_id)
);

create view flight_info_view as
select tf.flight_id,
       tf.duration,
       coalesce(r.route_name, '') as route_name,
       coalesce(t.model, '') as model,
       coalesce(t.license_plate_number, '') as license_plate_number,
       coalesce(d.surname || ' ' || d.name || ' ' || d.patronimic, '') as driver_fio
from transport_flight tf
left join route r on r.route_id = tf.route_id
left join transport t on t.transport_id = tf.transport_id
left join driver d on d.driver_id = t.driver_id;

create procedure assign_driver_to_transport(p_transport_id integer, p_driver_id integer)
language sql
as $$
    update transport set driver_id = p_driver_id where transport_id = p_transport_id;
$$;

create function get_flights_by_route(p_route_id integer)
returns table (flight_id integer, duration interval, model text, license_plate_number text, driver_full_name text)
language sql
stable
as $$
    select tf.flight_id,
           tf.duration,
           coalesce(t.model, ''),
           coalesce(t.license_plate_number, ''),
           coalesce(d.surname || ' ' || d.name || ' ' || d.patronimic, '')
    from transport_flight tf
    left join transport t on t.transport_id = tf.transport_id
    left join driver d on d.driver_id = t.driver_id
    where tf.route_id = p_route_id;
$$;

insert into role (role_name) values ('Администратор'), ('Менеджер');

-- Passwords: admin123 and manager123.
insert into users (login, password, role_id)
select 'admin', '$2b$10$mY7yFySoLxCX1Gixi6FuketnPputfi47spgJ7Hu6hHDLQRRtTkBky', role_id from role where role_name = 'Администратор'
union all
select 'manager', '$2b$10$CTiPC0FsXwMvuzC94LJEEOs4zU1ZoxIPNFT5/PhHHysdd3JRrlPSa', role_id from role where role_name = 'Менеджер';
