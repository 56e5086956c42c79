-- Schema of the ResourceManagement component (SQLite). Running it again starts the database afresh.
drop table if exists SystemResourceValue;
drop table if exists SystemResource;
drop table if exists SystemResourceLibrary;

-- a library of resources; VersionCount rises with each change
create table SystemResourceLibrary (
    SystemResourceLibraryId integer primary key autoincrement,
    SystemResourceLibraryName text not null unique,
    VersionCount integer not null
);

-- one string of a library
create table SystemResource (
    SystemResourceId integer primary key autoincrement,
    SystemResourceLibraryId integer not null references SystemResourceLibrary (SystemResourceLibraryId),
    SystemResourceName text not null,
    unique (SystemResourceLibraryId, SystemResourceName)
);

-- a string's text for one culture: the default, and the custom string that overrides it
create table SystemResourceValue (
    SystemResourceValueId integer primary key autoincrement,
    SystemResourceId integer not null references SystemResource (SystemResourceId),
    CultureName text not null,
    DefaultString text,
    CustomString text,
    unique (SystemResourceId, CultureName)
);
