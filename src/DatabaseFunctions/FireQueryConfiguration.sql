-- The Fire Query Tool's configuration database (SQLite): the tables FireQueryDb reads and writes.
CREATE TABLE FireQueryConfiguration (
    ConfigurationID INTEGER PRIMARY KEY AUTOINCREMENT,
    ConnectionStringName TEXT,
    TableName TEXT,
    IncidentTypeColumn TEXT,
    DateColumn TEXT,
    SearchAreaColumn TEXT,
    DateFormat TEXT,
    EastingColumn TEXT,
    NorthingColumn TEXT
);

CREATE TABLE FireQueryAttributes (
    ConfigurationID INTEGER NOT NULL REFERENCES FireQueryConfiguration(ConfigurationID),
    AttributeName TEXT NOT NULL,
    Visible BOOLEAN NOT NULL
);
