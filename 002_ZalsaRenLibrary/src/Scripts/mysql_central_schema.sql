-- The tables only the central MySQL database has: the sync log with its server sequence, the
-- per-device sync state, the row-state ledger, device enrolments, id ranges, photo assets, the
-- platform's own accounts, audit and sign-in records, and the demo snapshot's metadata.
-- MySqlDatabaseInitializer runs it as one batch after mysql_schema.sql and mysql_seed.sql, on a new
-- database and again on an existing one, so every table is CREATE TABLE IF NOT EXISTS and keeps
-- its indexes inside its own definition. Times are DATETIME(6) in UTC; flags are TINYINT(1).

-- =========================================================
-- Sync log, sequence and ledger
-- =========================================================

-- SourceDeviceId is '' for changes written on the server itself, so every device pulls them.
CREATE TABLE IF NOT EXISTS synchronizationlogs (
    Id             BIGINT      NOT NULL PRIMARY KEY,
    SchoolId       BIGINT      NOT NULL,
    EntityId       BIGINT      NOT NULL,
    EntityName     VARCHAR(64) NOT NULL,
    OperationType  VARCHAR(32) NOT NULL,
    PayloadSQL     MEDIUMTEXT,
    SourceDeviceId VARCHAR(64) NOT NULL DEFAULT '',
    RetryCount     INT         NOT NULL DEFAULT 0,
    LastAttemptAt  DATETIME(6),
    CreatedAt      DATETIME(6) NOT NULL,
    UpdatedAt      DATETIME(6),
    SyncedAt       DATETIME(6),
    Status         VARCHAR(20) NOT NULL DEFAULT 'Pending',
    ErrorMessage   TEXT,
    ServerSeq      BIGINT      NOT NULL DEFAULT 0,
    KEY IX_synchronizationlogs_Seq (SchoolId, ServerSeq),
    KEY IX_synchronizationlogs_Status (SchoolId, Status)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- One counter per school; SyncSequenceAllocator reserves runs of it.
CREATE TABLE IF NOT EXISTS syncsequence (
    SchoolId BIGINT NOT NULL PRIMARY KEY,
    NextSeq  BIGINT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- How far a school's log has been pruned; a device below it needs a snapshot.
CREATE TABLE IF NOT EXISTS syncretention (
    SchoolId         BIGINT NOT NULL PRIMARY KEY,
    PrunedThroughSeq BIGINT NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS syncstate (
    DeviceId     VARCHAR(64) NOT NULL,
    SchoolId     BIGINT      NOT NULL,
    LastPullSeq  BIGINT      NOT NULL DEFAULT 0,
    LastPullAt   DATETIME(6) NOT NULL DEFAULT '2000-01-01 00:00:00',
    LastPullId   BIGINT      NOT NULL DEFAULT 0,
    LastPhotoSeq BIGINT      NOT NULL DEFAULT 0,
    PRIMARY KEY (DeviceId, SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS syncrowstate (
    SchoolId     BIGINT      NOT NULL,
    EntityName   VARCHAR(64) NOT NULL,
    EntityId     BIGINT      NOT NULL,
    LastChangeAt DATETIME(6) NOT NULL,
    LastLogId    BIGINT      NOT NULL,
    IsDeleted    TINYINT(1)  NOT NULL DEFAULT 0,
    PRIMARY KEY (SchoolId, EntityName, EntityId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Devices, id ranges and sync approval
-- =========================================================

-- One row per writer ordinal a device holds in a school.
CREATE TABLE IF NOT EXISTS deviceregistry (
    SchoolId   BIGINT      NOT NULL,
    Ordinal    INT         NOT NULL,
    DeviceId   VARCHAR(64) NOT NULL,
    EnrolledAt DATETIME(6) NOT NULL,
    RevokedAt  DATETIME(6),
    RevokedBy  VARCHAR(100),
    PRIMARY KEY (SchoolId, Ordinal),
    KEY IX_deviceregistry_Device (SchoolId, DeviceId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- The per-(school, ordinal, table) id counters IdGenerator and SchoolIdAllocator advance.
CREATE TABLE IF NOT EXISTS idsequence (
    SchoolId  BIGINT      NOT NULL,
    Ordinal   INT         NOT NULL,
    TableName VARCHAR(64) NOT NULL,
    NextValue BIGINT      NOT NULL,
    PRIMARY KEY (SchoolId, Ordinal, TableName)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS schoolsyncapproval (
    SchoolId   BIGINT      NOT NULL PRIMARY KEY,
    CreatedAt  DATETIME(6) NOT NULL,
    ApprovedAt DATETIME(6),
    ApprovedBy VARCHAR(100)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Photo assets
-- =========================================================

CREATE TABLE IF NOT EXISTS photoassets (
    SchoolId  BIGINT       NOT NULL,
    Category  VARCHAR(64)  NOT NULL,
    FileName  VARCHAR(255) NOT NULL,
    Sha256    VARCHAR(64)  NOT NULL DEFAULT '',
    ByteSize  BIGINT       NOT NULL DEFAULT 0,
    IsDeleted TINYINT(1)   NOT NULL DEFAULT 0,
    ChangedAt DATETIME(6)  NOT NULL,
    ChangedBy VARCHAR(100),
    Seq       BIGINT       NOT NULL DEFAULT 0,
    PRIMARY KEY (SchoolId, Category, FileName),
    KEY IX_photoassets_Seq (SchoolId, Seq)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Platform administration
-- =========================================================

CREATE TABLE IF NOT EXISTS platformadmins (
    Id                 BIGINT       NOT NULL PRIMARY KEY,
    UserName           VARCHAR(100) NOT NULL UNIQUE,
    PasswordHash       TEXT         NOT NULL,
    PasswordSalt       TEXT         NOT NULL,
    FullName           VARCHAR(200) NOT NULL,
    Email              VARCHAR(255),
    IsActive           TINYINT(1)   NOT NULL DEFAULT 1,
    MustChangePassword TINYINT(1)   NOT NULL DEFAULT 0,
    LastLoginAt        DATETIME(6),
    CreatedAt          DATETIME(6)  NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS platformauditlog (
    Id             BIGINT      NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PlatformUserId BIGINT      NOT NULL,
    ActionType     VARCHAR(50) NOT NULL,
    TargetSchoolId BIGINT,
    Description    TEXT        NOT NULL,
    IpAddress      VARCHAR(50),
    CreatedAt      DATETIME(6) NOT NULL,
    KEY IX_platformauditlog_School (TargetSchoolId, CreatedAt),
    KEY IX_platformauditlog_Created (CreatedAt)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS signinfailures (
    Id        BIGINT       NOT NULL AUTO_INCREMENT PRIMARY KEY,
    UserName  VARCHAR(100),
    UserId    BIGINT,
    SchoolId  BIGINT,
    Reason    VARCHAR(100),
    IpAddress VARCHAR(50),
    UserAgent VARCHAR(200),
    Source    VARCHAR(20),
    CreatedAt DATETIME(6)  NOT NULL,
    KEY IX_signinfailures_User (UserName, CreatedAt),
    KEY IX_signinfailures_Created (CreatedAt)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS usercontacts (
    UserId          BIGINT      NOT NULL PRIMARY KEY,
    Phone           VARCHAR(32),
    IsWhatsApp      TINYINT(1)  NOT NULL DEFAULT 0,
    ConfirmedAt     DATETIME(6),
    PromptSkippedAt DATETIME(6),
    UpdatedAt       DATETIME(6)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- A user's sessions issued before ValidFromUtc no longer count.
CREATE TABLE IF NOT EXISTS usersessionrevocations (
    UserId       BIGINT       NOT NULL PRIMARY KEY,
    ValidFromUtc DATETIME(6)  NOT NULL,
    RevokedBy    VARCHAR(100)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Tables the sync allow-list, the snapshot and the demo reset name without naming any column of
-- theirs: each has the key they page by and, where SyncSnapshotTables reads one, the SchoolId
-- that scopes it to a school.
-- =========================================================

CREATE TABLE IF NOT EXISTS commands (
    Id BIGINT NOT NULL PRIMARY KEY
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS structures (
    Id BIGINT NOT NULL PRIMARY KEY
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS schoolstructure (
    Id       BIGINT NOT NULL PRIMARY KEY,
    SchoolId BIGINT NOT NULL,
    KEY IX_schoolstructure_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS postimages (
    Id       BIGINT NOT NULL PRIMARY KEY,
    SchoolId BIGINT NOT NULL,
    KEY IX_postimages_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Demo snapshot: the metadata row of the last capture, in the shape DemoSnapshot creates it.
-- The per-table copies (demosnap_ plus the table name) are made by each capture.
-- =========================================================

CREATE TABLE IF NOT EXISTS demosnapshot (
    SchoolId      BIGINT   NOT NULL,
    CapturedAtUtc DATETIME NOT NULL,
    SchemaVersion INT      NOT NULL,
    TableList     TEXT     NOT NULL,
    RowsCaptured  BIGINT   NOT NULL,
    PRIMARY KEY (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
