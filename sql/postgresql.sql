-- The table layout that ReplaceEntitiesOrRecords.Replace expects, in the schema first in the search path.
create extension if not exists citext schema public;

-- Audit table: one row for each load (GetInputId).
create table audit (
    input_id bigint generated always as identity primary key,
    input_date timestamp not null,
    user_id bigint not null,
    actual_date timestamp not null,
    batch citext
);

-- Entity table: dated versions of each key.
create table entity (
    id bigint generated always as identity unique,
    code citext not null,
    region citext,
    name citext,
    price double precision,
    active boolean,
    start_input_id bigint not null,
    start_date timestamp not null,
    primary key (code, start_date, start_input_id)
);

create table entity_end (
    id bigint primary key,
    end_input_id bigint not null,
    end_date timestamp not null
);

-- Records table: versions of each key by load, not dated.
create table records (
    id bigint generated always as identity unique,
    code citext not null,
    amount double precision,
    start_input_id bigint not null,
    primary key (code, start_input_id)
);

create table records_end (
    id bigint primary key,
    end_input_id bigint not null
);
