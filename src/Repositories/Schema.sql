-- Device management schema for PostgreSQL. Every statement may run again on an existing database.
-- Enum values are stored as integers. The advisory lock keeps two processes from creating the
-- tables at the same time.
SELECT pg_advisory_xact_lock(20240601);

CREATE TABLE IF NOT EXISTS device_type (
    id serial PRIMARY KEY,
    name text,
    organization text,
    enabled boolean NOT NULL DEFAULT true,
    modified timestamp
);

CREATE TABLE IF NOT EXISTS application_profile_type (
    id serial PRIMARY KEY,
    name text,
    device_type_id integer NOT NULL REFERENCES device_type (id) ON DELETE CASCADE,
    modified timestamp
);

-- A definition belongs either to a device type or to an application profile type.
CREATE TABLE IF NOT EXISTS property_definition (
    id serial PRIMARY KEY,
    device_type_id integer REFERENCES device_type (id) ON DELETE CASCADE,
    application_profile_type_id integer REFERENCES application_profile_type (id) ON DELETE CASCADE,
    position integer NOT NULL DEFAULT 0,
    name text,
    description text,
    ui_hint integer NOT NULL DEFAULT 0,
    scope integer NOT NULL DEFAULT 0,
    data_type integer NOT NULL DEFAULT 0,
    default_value text,
    required boolean NOT NULL DEFAULT false,
    enabled boolean NOT NULL DEFAULT true,
    hidden boolean NOT NULL DEFAULT false,
    has_change_event boolean NOT NULL DEFAULT false,
    multi_select boolean NOT NULL DEFAULT false
);

-- kind 0 is an entry of SelectOptions, kind 1 an entry of Options.
CREATE TABLE IF NOT EXISTS property_option (
    property_definition_id integer NOT NULL REFERENCES property_definition (id) ON DELETE CASCADE,
    kind integer NOT NULL,
    position integer NOT NULL,
    name text,
    display_name text,
    PRIMARY KEY (property_definition_id, kind, position)
);

CREATE TABLE IF NOT EXISTS device_action (
    id serial PRIMARY KEY,
    device_type_id integer NOT NULL REFERENCES device_type (id) ON DELETE CASCADE,
    position integer NOT NULL DEFAULT 0,
    name text,
    description text,
    enabled boolean NOT NULL DEFAULT true
);

CREATE TABLE IF NOT EXISTS display_name (
    object_id integer NOT NULL,
    object_type text NOT NULL,
    culture_code text NOT NULL,
    name text NOT NULL,
    value text,
    PRIMARY KEY (object_id, object_type, culture_code, name)
);

CREATE TABLE IF NOT EXISTS application_profile (
    id serial PRIMARY KEY,
    name text,
    application_profile_type_id integer NOT NULL,
    modified timestamp
);

CREATE TABLE IF NOT EXISTS device_group (
    id serial PRIMARY KEY,
    name text,
    device_type_id integer NOT NULL,
    application_profile_id integer NOT NULL,
    username text,
    password text,
    modified timestamp
);

-- parent_id is the device group id, null or 0 when the device is in no group.
CREATE TABLE IF NOT EXISTS device (
    id serial PRIMARY KEY,
    name text,
    address text,
    username text,
    password text,
    serial_number text,
    device_type_id integer NOT NULL,
    application_profile_id integer NOT NULL,
    parent_id integer,
    inherit_properties boolean NOT NULL DEFAULT false,
    maintains_state boolean NOT NULL DEFAULT false,
    modified timestamp
);

CREATE INDEX IF NOT EXISTS device_parent_id ON device (parent_id);

-- Property values by name. owner_kind 1 is a device, 2 a device group, 3 an application profile.
CREATE TABLE IF NOT EXISTS property (
    id serial PRIMARY KEY,
    owner_kind integer NOT NULL,
    owner_id integer NOT NULL,
    name text NOT NULL,
    value text,
    UNIQUE (owner_kind, owner_id, name)
);

CREATE TABLE IF NOT EXISTS job (
    job_id uuid PRIMARY KEY,
    device_id integer,
    device_name text,
    address text,
    action_id integer,
    action_name text,
    group_id integer,
    status integer NOT NULL DEFAULT 0,
    return_code integer,
    message text,
    progress_percentage integer NOT NULL DEFAULT 0,
    created timestamp NOT NULL,
    completed timestamp
);

CREATE INDEX IF NOT EXISTS job_status ON job (status);
