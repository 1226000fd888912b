-- The school tables of the central MySQL database, in the shape the local SQLite schema
-- (sqlite_schema.sql) gives them, so that a row written on a desktop replays here column for
-- column. MySqlDatabaseInitializer runs it as one batch, on a new database and again on an existing
-- one, so every table is CREATE TABLE IF NOT EXISTS and keeps its indexes and foreign keys inside
-- its own definition. The sync bookkeeping tables are in mysql_central_schema.sql.
-- Ids are BIGINT; flags are TINYINT(1); times are DATETIME(6); money is BIGINT.

CREATE TABLE IF NOT EXISTS schema_version (
    Version BIGINT NOT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Schools, years, people, roles
-- =========================================================

CREATE TABLE IF NOT EXISTS schools (
    Id                 BIGINT       NOT NULL PRIMARY KEY,
    SchoolCode         TEXT         NOT NULL,
    SchoolName         TEXT         NOT NULL,
    Address            TEXT,
    Motto              TEXT,
    Description        TEXT,
    LogoUrl            TEXT,
    RegistrationNumber TEXT,
    TaxCode            TEXT,
    IsActive           TINYINT(1)   NOT NULL DEFAULT 1,
    Telephone          TEXT,
    Email              TEXT,
    Level              VARCHAR(255) NOT NULL DEFAULT 'Secondary'
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS academicyears (
    Id           BIGINT      NOT NULL PRIMARY KEY,
    AcademicYear TEXT        NOT NULL,
    YearStart    DATETIME(6) NOT NULL,
    YearEnd      DATETIME(6) NOT NULL,
    IsRegistered TINYINT(1)  NOT NULL DEFAULT 0,
    IsCurrent    TINYINT(1)  NOT NULL DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS schoolregistration (
    Id             BIGINT     NOT NULL PRIMARY KEY,
    SchoolId       BIGINT     NOT NULL,
    AcademicYearId BIGINT     NOT NULL,
    IsRegistered   TINYINT(1) NOT NULL DEFAULT 0,
    IsActive       TINYINT(1) NOT NULL DEFAULT 1,
    LicenceCode    TEXT,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, AcademicYearId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS roles (
    Id           BIGINT       NOT NULL AUTO_INCREMENT PRIMARY KEY,
    RoleName     VARCHAR(255) NOT NULL UNIQUE,
    Description  TEXT,
    IsSystemRole TINYINT(1)   NOT NULL DEFAULT 0,
    IsActive     TINYINT(1)   NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS permissions (
    Id             BIGINT       NOT NULL PRIMARY KEY,
    PermissionCode VARCHAR(255) NOT NULL UNIQUE,
    PermissionName TEXT         NOT NULL,
    ModuleName     TEXT         NOT NULL,
    Description    TEXT
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS rolepermissions (
    Id           BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    RoleId       BIGINT NOT NULL,
    PermissionId BIGINT NOT NULL,
    FOREIGN KEY (RoleId) REFERENCES roles(Id) ON DELETE CASCADE,
    FOREIGN KEY (PermissionId) REFERENCES permissions(Id) ON DELETE CASCADE,
    KEY IX_rolepermissions_RoleId (RoleId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS modules (
    Id         BIGINT       NOT NULL PRIMARY KEY,
    ModuleCode VARCHAR(255) NOT NULL UNIQUE,
    ModuleName TEXT         NOT NULL,
    IconKind   TEXT,
    SortOrder  BIGINT       NOT NULL DEFAULT 0,
    IsActive   TINYINT(1)   NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS submodules (
    Id            BIGINT       NOT NULL PRIMARY KEY,
    ModuleId      BIGINT       NOT NULL,
    SubmoduleCode VARCHAR(255) NOT NULL UNIQUE,
    SubmoduleName TEXT         NOT NULL,
    PageName      TEXT         NOT NULL,
    IconKind      TEXT,
    SortOrder     BIGINT       NOT NULL DEFAULT 0,
    IsActive      TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (ModuleId) REFERENCES modules(Id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS submodulepermissions (
    Id           BIGINT NOT NULL PRIMARY KEY,
    SubmoduleId  BIGINT NOT NULL,
    PermissionId BIGINT NOT NULL,
    FOREIGN KEY (SubmoduleId) REFERENCES submodules(Id) ON DELETE CASCADE,
    FOREIGN KEY (PermissionId) REFERENCES permissions(Id) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS users (
    Id                 BIGINT       NOT NULL PRIMARY KEY,
    UserName           VARCHAR(255) NOT NULL UNIQUE,
    PasswordHash       TEXT         NOT NULL,
    PasswordSalt       TEXT         NOT NULL,
    FirstName          TEXT,
    LastName           TEXT,
    Email              VARCHAR(255) UNIQUE,
    Telephone          TEXT,
    Gender             TEXT,
    ImageUrl           TEXT,
    IsActive           TINYINT(1)   NOT NULL DEFAULT 1,
    MustChangePassword TINYINT(1)   NOT NULL DEFAULT 0,
    LastLoginAt        DATETIME(6),
    CreatedAt          DATETIME(6)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS userschools (
    Id              BIGINT     NOT NULL PRIMARY KEY,
    UserId          BIGINT     NOT NULL,
    SchoolId        BIGINT     NOT NULL,
    AcademicYearId  BIGINT,
    IsActive        TINYINT(1) NOT NULL DEFAULT 1,
    IsDefaultSchool TINYINT(1) NOT NULL DEFAULT 0,
    WriterOrdinal   BIGINT,
    FOREIGN KEY (UserId) REFERENCES users(Id) ON DELETE CASCADE,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE SET NULL,
    KEY IX_userschools_UserId (UserId),
    KEY IX_userschools_SchoolId (SchoolId),
    UNIQUE KEY UX_userschools_Ordinal (SchoolId, WriterOrdinal)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS userschoolroles (
    Id           BIGINT NOT NULL PRIMARY KEY,
    UserSchoolId BIGINT NOT NULL,
    RoleId       BIGINT NOT NULL,
    FOREIGN KEY (UserSchoolId) REFERENCES userschools(Id) ON DELETE CASCADE,
    FOREIGN KEY (RoleId) REFERENCES roles(Id) ON DELETE CASCADE,
    KEY IX_userschoolroles_UserSchoolId (UserSchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS roleapplications (
    Id          BIGINT       NOT NULL PRIMARY KEY,
    SchoolId    BIGINT       NOT NULL,
    UserId      BIGINT       NOT NULL,
    RoleId      BIGINT       NOT NULL,
    Status      VARCHAR(255) NOT NULL DEFAULT 'Pending',
    Note        TEXT,
    RequestedAt DATETIME(6)  NOT NULL,
    ReviewedBy  BIGINT,
    ReviewedAt  DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (UserId) REFERENCES users(Id) ON DELETE CASCADE,
    FOREIGN KEY (RoleId) REFERENCES roles(Id) ON DELETE CASCADE,
    KEY IX_roleapplications_SchoolId (SchoolId, Status)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- School structure
-- =========================================================

CREATE TABLE IF NOT EXISTS departments (
    Id             BIGINT     NOT NULL PRIMARY KEY,
    SchoolId       BIGINT     NOT NULL,
    DepartmentCode TEXT       NOT NULL,
    DepartmentName TEXT       NOT NULL,
    Details        TEXT,
    IsActive       TINYINT(1) NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_departments_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS options (
    Id           BIGINT     NOT NULL PRIMARY KEY,
    SchoolId     BIGINT     NOT NULL,
    DepartmentId BIGINT     NOT NULL,
    OptionCode   TEXT       NOT NULL,
    OptionName   TEXT       NOT NULL,
    IsActive     TINYINT(1) NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (DepartmentId) REFERENCES departments(Id) ON DELETE RESTRICT,
    KEY IX_options_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS classes (
    Id          BIGINT     NOT NULL PRIMARY KEY,
    SchoolId    BIGINT     NOT NULL,
    OptionId    BIGINT     NOT NULL,
    ClassCode   TEXT       NOT NULL,
    ClassName   TEXT       NOT NULL,
    NextClassId BIGINT,
    IsActive    TINYINT(1) NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (OptionId) REFERENCES options(Id) ON DELETE RESTRICT,
    FOREIGN KEY (NextClassId) REFERENCES classes(Id) ON DELETE SET NULL,
    KEY IX_classes_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Students
-- =========================================================

CREATE TABLE IF NOT EXISTS students (
    Id                  BIGINT       NOT NULL PRIMARY KEY,
    SchoolId            BIGINT       NOT NULL,
    StudentCode         VARCHAR(255) NOT NULL,
    FirstName           VARCHAR(255) NOT NULL DEFAULT 'None',
    LastName            TEXT,
    Gender              TEXT         NOT NULL CHECK(LOWER(Gender) IN ('male', 'female')),
    DateOfBirth         DATETIME(6),
    PlaceOfBirth        TEXT,
    Address             TEXT,
    GovUniqueIdentifier TEXT,
    ImageUrl            TEXT,
    IsActive            TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, StudentCode),
    KEY IX_students_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS studentregistration (
    Id              BIGINT     NOT NULL PRIMARY KEY,
    SchoolId        BIGINT     NOT NULL,
    AcademicYearId  BIGINT     NOT NULL,
    ClassId         BIGINT     NOT NULL,
    StudentId       BIGINT     NOT NULL,
    PreviousClassId BIGINT,
    IsActive        TINYINT(1) NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (StudentId) REFERENCES students(Id) ON DELETE CASCADE,
    FOREIGN KEY (PreviousClassId) REFERENCES classes(Id) ON DELETE SET NULL,
    KEY IX_studentregistration_SchoolId (SchoolId),
    KEY IX_studentregistration_Class (SchoolId, AcademicYearId, ClassId),
    KEY IX_studentregistration_StudentId (StudentId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS parents (
    Id         BIGINT       NOT NULL PRIMARY KEY,
    SchoolId   BIGINT       NOT NULL,
    UserId     BIGINT,
    StudentId  BIGINT       NOT NULL,
    ParentType VARCHAR(255) NOT NULL DEFAULT 'Guardian' CHECK(ParentType IN ('Father','Mother','Guardian')),
    IsApproved TINYINT(1)   NOT NULL DEFAULT 0,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (UserId) REFERENCES users(Id) ON DELETE SET NULL,
    FOREIGN KEY (StudentId) REFERENCES students(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, UserId, StudentId),
    KEY IX_parents_SchoolId (SchoolId),
    KEY IX_parents_StudentId (StudentId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Subjects
-- =========================================================

CREATE TABLE IF NOT EXISTS subjectcategories (
    Id            BIGINT NOT NULL PRIMARY KEY,
    SchoolId      BIGINT NOT NULL,
    CategoryName  TEXT   NOT NULL,
    CategoryOrder BIGINT NOT NULL DEFAULT 0,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_subjectcategories_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS subjects (
    Id           BIGINT       NOT NULL PRIMARY KEY,
    SchoolId     BIGINT       NOT NULL,
    OptionId     BIGINT       NOT NULL,
    CategoryId   BIGINT,
    SubjectCode  VARCHAR(255) NOT NULL,
    SubjectTitle VARCHAR(255) NOT NULL,
    GceCode      TEXT,
    Coefficient  BIGINT       DEFAULT 2,
    TotalMark    BIGINT,
    IsActive     TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (OptionId) REFERENCES options(Id) ON DELETE RESTRICT,
    FOREIGN KEY (CategoryId) REFERENCES subjectcategories(Id) ON DELETE SET NULL,
    UNIQUE KEY (SchoolId, SubjectCode),
    UNIQUE KEY (SchoolId, SubjectCode, SubjectTitle),
    KEY IX_subjects_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS subjectregistration (
    Id          BIGINT     NOT NULL PRIMARY KEY,
    SchoolId    BIGINT     NOT NULL,
    ClassId     BIGINT     NOT NULL,
    SubjectId   BIGINT     NOT NULL,
    CategoryId  BIGINT,
    Coefficient BIGINT     NOT NULL DEFAULT 1,
    TotalMark   BIGINT,
    IsActive    TINYINT(1) NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (SubjectId) REFERENCES subjects(Id) ON DELETE CASCADE,
    FOREIGN KEY (CategoryId) REFERENCES subjectcategories(Id) ON DELETE SET NULL,
    KEY IX_subjectregistration_SchoolId (SchoolId),
    KEY IX_subjectregistration_Class (SchoolId, ClassId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS sessions (
    Id             BIGINT       NOT NULL PRIMARY KEY,
    SchoolId       BIGINT       NOT NULL,
    AcademicYearId BIGINT       NOT NULL,
    SessionName    TEXT         NOT NULL,
    SessionCode    VARCHAR(255) NOT NULL DEFAULT '',
    SessionRatio   DOUBLE       NOT NULL DEFAULT 1,
    SessionStart   DATETIME(6),
    SessionEnd     DATETIME(6),
    IsActive       TINYINT(1)   NOT NULL DEFAULT 1,
    IsRegular      TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    KEY IX_sessions_SchoolId (SchoolId, AcademicYearId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS subjectcompetences (
    Id                    BIGINT NOT NULL PRIMARY KEY,
    SchoolId              BIGINT NOT NULL,
    SubjectRegistrationId BIGINT NOT NULL,
    SessionId             BIGINT,
    Competence            TEXT   NOT NULL,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (SubjectRegistrationId) REFERENCES subjectregistration(Id) ON DELETE CASCADE,
    FOREIGN KEY (SessionId) REFERENCES sessions(Id) ON DELETE CASCADE,
    KEY IX_subjectcompetences_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Staff
-- =========================================================

CREATE TABLE IF NOT EXISTS payrollgrades (
    Id         BIGINT       NOT NULL PRIMARY KEY,
    SchoolId   BIGINT       NOT NULL,
    GradeCode  VARCHAR(255) NOT NULL,
    GradeName  TEXT         NOT NULL,
    BaseSalary BIGINT       NOT NULL DEFAULT 0,
    IsActive   TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    UNIQUE KEY UX_payrollgrades_SchoolCode (SchoolId, GradeCode),
    KEY IX_payrollgrades_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS employees (
    Id                BIGINT      NOT NULL PRIMARY KEY,
    SchoolId          BIGINT      NOT NULL,
    UserSchoolId      BIGINT,
    DepartmentId      BIGINT,
    AcademicYearId    BIGINT,
    GradeId           BIGINT,
    EmploymentTypeId  BIGINT,
    DateOfRecruitment DATETIME(6),
    IsActive          TINYINT(1)  NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (UserSchoolId) REFERENCES userschools(Id) ON DELETE SET NULL,
    FOREIGN KEY (DepartmentId) REFERENCES departments(Id) ON DELETE SET NULL,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE SET NULL,
    FOREIGN KEY (GradeId) REFERENCES payrollgrades(Id) ON DELETE SET NULL,
    KEY IX_employees_SchoolId (SchoolId),
    KEY IX_employees_UserSchoolId (UserSchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS subjectteachers (
    Id                    BIGINT     NOT NULL PRIMARY KEY,
    SchoolId              BIGINT     NOT NULL,
    AcademicYearId        BIGINT     NOT NULL,
    ClassId               BIGINT     NOT NULL,
    SubjectRegistrationId BIGINT     NOT NULL,
    EmployeeId            BIGINT     NOT NULL,
    IsMainTeacher         TINYINT(1) NOT NULL DEFAULT 0,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (SubjectRegistrationId) REFERENCES subjectregistration(Id) ON DELETE CASCADE,
    FOREIGN KEY (EmployeeId) REFERENCES employees(Id) ON DELETE CASCADE,
    KEY IX_subjectteachers_SchoolId (SchoolId, AcademicYearId),
    KEY IX_subjectteachers_EmployeeId (EmployeeId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS teachingrequests (
    Id                    BIGINT       NOT NULL PRIMARY KEY,
    SchoolId              BIGINT       NOT NULL,
    AcademicYearId        BIGINT       NOT NULL,
    EmployeeId            BIGINT       NOT NULL,
    ClassId               BIGINT       NOT NULL,
    SubjectId             BIGINT,
    ProposedTitle         TEXT,
    ProposedCode          TEXT,
    ProposedCategoryId    BIGINT,
    Coefficient           BIGINT       NOT NULL DEFAULT 1,
    TotalMark             BIGINT,
    Status                VARCHAR(255) NOT NULL DEFAULT 'Pending',
    Note                  TEXT,
    ReviewNote            TEXT,
    RequestedAt           DATETIME(6)  NOT NULL,
    ReviewedBy            BIGINT,
    ReviewedAt            DATETIME(6),
    SubjectRegistrationId BIGINT,
    EnrolledCount         BIGINT       NOT NULL DEFAULT 0,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (EmployeeId) REFERENCES employees(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (SubjectId) REFERENCES subjects(Id) ON DELETE CASCADE,
    FOREIGN KEY (ProposedCategoryId) REFERENCES subjectcategories(Id) ON DELETE SET NULL,
    UNIQUE KEY (SchoolId, AcademicYearId, EmployeeId, ClassId, SubjectId),
    KEY IX_teachingrequests_SchoolStatus (SchoolId, Status)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Exams and marks
-- =========================================================

CREATE TABLE IF NOT EXISTS examinations (
    Id        BIGINT       NOT NULL PRIMARY KEY,
    SchoolId  BIGINT       NOT NULL,
    SessionId BIGINT       NOT NULL,
    ExamCode  VARCHAR(255) NOT NULL DEFAULT '',
    ExamName  TEXT         NOT NULL,
    ExamRatio DOUBLE       NOT NULL DEFAULT 1,
    ExamTotal BIGINT       NOT NULL DEFAULT 20,
    IsActive  TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (SessionId) REFERENCES sessions(Id) ON DELETE CASCADE,
    KEY IX_examinations_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS examregistration (
    Id            BIGINT       NOT NULL PRIMARY KEY,
    SchoolId      BIGINT       NOT NULL,
    ClassId       BIGINT       NOT NULL,
    ExamId        BIGINT       NOT NULL,
    GradingSystem VARCHAR(255) NOT NULL DEFAULT 'Default',
    IsActive      TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (ExamId) REFERENCES examinations(Id) ON DELETE CASCADE,
    KEY IX_examregistration_SchoolId (SchoolId, ClassId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS courseenrollment (
    Id             BIGINT       NOT NULL PRIMARY KEY,
    SchoolId       BIGINT       NOT NULL,
    AcademicYearId BIGINT       NOT NULL,
    ClassId        BIGINT       NOT NULL,
    SubjectId      BIGINT       NOT NULL,
    ExamId         BIGINT       NOT NULL,
    StudentId      BIGINT       NOT NULL,
    TotalMark      DOUBLE       NOT NULL DEFAULT 20,
    StudentMark    DOUBLE,
    MarkStatus     VARCHAR(255) NOT NULL DEFAULT 'Pending',
    EnteredBy      BIGINT,
    EnteredAt      DATETIME(6),
    ApprovedBy     BIGINT,
    ApprovedAt     DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (SubjectId) REFERENCES subjects(Id) ON DELETE CASCADE,
    FOREIGN KEY (ExamId) REFERENCES examinations(Id) ON DELETE CASCADE,
    FOREIGN KEY (StudentId) REFERENCES students(Id) ON DELETE CASCADE,
    KEY IX_courseenrollment_SchoolId (SchoolId, AcademicYearId, ClassId),
    KEY IX_courseenrollment_Student (StudentId, ExamId),
    KEY IX_courseenrollment_Status (SchoolId, MarkStatus)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS markhistory (
    Id             BIGINT       NOT NULL PRIMARY KEY,
    SchoolId       BIGINT       NOT NULL,
    EnrollmentId   BIGINT       NOT NULL,
    AcademicYearId BIGINT       NOT NULL,
    ClassId        BIGINT       NOT NULL,
    SubjectId      BIGINT       NOT NULL,
    ExamId         BIGINT       NOT NULL,
    StudentId      BIGINT       NOT NULL,
    OldMark        DOUBLE,
    NewMark        DOUBLE,
    OldStatus      TEXT,
    NewStatus      VARCHAR(255) NOT NULL DEFAULT 'Pending',
    ChangedBy      BIGINT,
    ChangedAt      DATETIME(6)  NOT NULL,
    Source         VARCHAR(255) NOT NULL DEFAULT 'unknown',
    BatchId        VARCHAR(255) NOT NULL DEFAULT '',
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_markhistory_Enrollment (SchoolId, EnrollmentId),
    KEY IX_markhistory_Changed (SchoolId, ChangedAt)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS markdeadlines (
    Id           BIGINT      NOT NULL PRIMARY KEY,
    SchoolId     BIGINT      NOT NULL,
    ExamId       BIGINT      NOT NULL,
    ClosesAt     DATETIME(6) NOT NULL,
    Note         TEXT,
    SetBy        BIGINT,
    SetAt        DATETIME(6),
    AnnouncedFor DATETIME(6),
    RemindedFor  DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (ExamId) REFERENCES examinations(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, ExamId),
    KEY IX_markdeadlines_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS markdeadlineextensions (
    Id         BIGINT      NOT NULL PRIMARY KEY,
    SchoolId   BIGINT      NOT NULL,
    ExamId     BIGINT      NOT NULL,
    EmployeeId BIGINT,
    ClassId    BIGINT,
    ClosesAt   DATETIME(6) NOT NULL,
    Reason     TEXT,
    GrantedBy  BIGINT,
    GrantedAt  DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (ExamId) REFERENCES examinations(Id) ON DELETE CASCADE,
    FOREIGN KEY (EmployeeId) REFERENCES employees(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    KEY IX_markdeadlineextensions_SchoolExam (SchoolId, ExamId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS subjectexemptions (
    Id             BIGINT      NOT NULL PRIMARY KEY,
    SchoolId       BIGINT      NOT NULL,
    AcademicYearId BIGINT      NOT NULL,
    ClassId        BIGINT      NOT NULL,
    SubjectId      BIGINT      NOT NULL,
    StudentId      BIGINT      NOT NULL,
    Reason         TEXT,
    SetBy          BIGINT,
    SetAt          DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (SubjectId) REFERENCES subjects(Id) ON DELETE CASCADE,
    FOREIGN KEY (StudentId) REFERENCES students(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, AcademicYearId, ClassId, SubjectId, StudentId),
    KEY IX_subjectexemptions_Lookup (SchoolId, AcademicYearId, ClassId, SubjectId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS enrolmentdrops (
    Id             BIGINT       NOT NULL PRIMARY KEY,
    SchoolId       BIGINT       NOT NULL,
    BatchId        VARCHAR(255) NOT NULL,
    AcademicYearId BIGINT       NOT NULL,
    ClassId        BIGINT       NOT NULL,
    SubjectId      BIGINT       NOT NULL,
    ExamId         BIGINT       NOT NULL,
    StudentId      BIGINT       NOT NULL,
    TotalMark      DOUBLE,
    DroppedBy      BIGINT,
    DroppedAt      DATETIME(6)  NOT NULL,
    RestoredAt     DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (SubjectId) REFERENCES subjects(Id) ON DELETE CASCADE,
    FOREIGN KEY (ExamId) REFERENCES examinations(Id) ON DELETE CASCADE,
    FOREIGN KEY (StudentId) REFERENCES students(Id) ON DELETE CASCADE,
    KEY IX_enrolmentdrops_Batch (SchoolId, BatchId),
    KEY IX_enrolmentdrops_Recent (SchoolId, AcademicYearId, DroppedAt)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS graderemarks (
    Id         BIGINT       NOT NULL PRIMARY KEY,
    SchoolId   BIGINT       NOT NULL,
    ClassId    BIGINT,
    MinAverage DOUBLE       NOT NULL,
    MaxAverage DOUBLE       NOT NULL,
    RemarkEn   VARCHAR(255) NOT NULL DEFAULT '',
    RemarkFr   VARCHAR(255) NOT NULL DEFAULT '',
    Code       VARCHAR(255) NOT NULL DEFAULT '',
    IsActive   TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    KEY IX_graderemarks_SchoolId (SchoolId),
    KEY IX_graderemarks_ClassId (ClassId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS promotionrules (
    Id                BIGINT       NOT NULL PRIMARY KEY,
    SchoolId          BIGINT       NOT NULL,
    ClassId           BIGINT       NOT NULL,
    RuleOrder         BIGINT       NOT NULL DEFAULT 1,
    MinAverage        DOUBLE,
    MinSubjectsPassed BIGINT,
    Combine           VARCHAR(255) NOT NULL DEFAULT 'And',
    Outcome           VARCHAR(255) NOT NULL DEFAULT 'Promoted',
    Comment           VARCHAR(255) NOT NULL DEFAULT '',
    IsActive          TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    KEY IX_promotionrules_SchoolId (SchoolId),
    KEY IX_promotionrules_ClassId (SchoolId, ClassId, RuleOrder)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Finance
-- =========================================================

CREATE TABLE IF NOT EXISTS accounts (
    Id          BIGINT NOT NULL PRIMARY KEY,
    SchoolId    BIGINT NOT NULL,
    AccountType TEXT   NOT NULL,
    AccountCode BIGINT NOT NULL,
    AccountName TEXT   NOT NULL,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_accounts_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS fees (
    Id        BIGINT NOT NULL PRIMARY KEY,
    SchoolId  BIGINT NOT NULL,
    AccountId BIGINT,
    FeeCode   TEXT   NOT NULL,
    FeeName   TEXT   NOT NULL,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AccountId) REFERENCES accounts(Id) ON DELETE RESTRICT,
    KEY IX_fees_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS schoolfees (
    Id             BIGINT     NOT NULL PRIMARY KEY,
    SchoolId       BIGINT     NOT NULL,
    AcademicYearId BIGINT     NOT NULL,
    ClassId        BIGINT     NOT NULL,
    FeeId          BIGINT     NOT NULL,
    FeeAmount      BIGINT     NOT NULL DEFAULT 0,
    IsCompulsory   TINYINT(1) NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (FeeId) REFERENCES fees(Id) ON DELETE CASCADE,
    KEY IX_schoolfees_SchoolId (SchoolId, AcademicYearId, ClassId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS services (
    Id          BIGINT     NOT NULL PRIMARY KEY,
    SchoolId    BIGINT     NOT NULL,
    AccountId   BIGINT,
    ServiceName TEXT       NOT NULL,
    Description TEXT,
    IsActive    TINYINT(1) NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AccountId) REFERENCES accounts(Id) ON DELETE RESTRICT,
    KEY IX_services_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS serviceregistration (
    Id             BIGINT     NOT NULL PRIMARY KEY,
    SchoolId       BIGINT     NOT NULL,
    AcademicYearId BIGINT     NOT NULL,
    ClassId        BIGINT     NOT NULL,
    ServiceId      BIGINT     NOT NULL,
    ServiceAmount  BIGINT     NOT NULL DEFAULT 0,
    IsCompulsory   TINYINT(1) NOT NULL DEFAULT 0,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (ServiceId) REFERENCES services(Id) ON DELETE CASCADE,
    KEY IX_serviceregistration_SchoolId (SchoolId, AcademicYearId, ClassId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS serviceenrollment (
    Id                    BIGINT NOT NULL PRIMARY KEY,
    SchoolId              BIGINT NOT NULL,
    AcademicYearId        BIGINT NOT NULL,
    ClassId               BIGINT NOT NULL,
    StudentId             BIGINT NOT NULL,
    ServiceRegistrationId BIGINT NOT NULL,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (StudentId) REFERENCES students(Id) ON DELETE CASCADE,
    FOREIGN KEY (ServiceRegistrationId) REFERENCES serviceregistration(Id) ON DELETE CASCADE,
    KEY IX_serviceenrollment_SchoolId (SchoolId, AcademicYearId, ClassId),
    KEY IX_serviceenrollment_StudentId (StudentId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS discounts (
    Id             BIGINT NOT NULL PRIMARY KEY,
    SchoolId       BIGINT NOT NULL,
    AcademicYearId BIGINT NOT NULL,
    ClassId        BIGINT NOT NULL,
    StudentId      BIGINT NOT NULL,
    SchoolFeeId    BIGINT NOT NULL,
    DiscountAmount BIGINT NOT NULL DEFAULT 0,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    FOREIGN KEY (StudentId) REFERENCES students(Id),
    FOREIGN KEY (SchoolFeeId) REFERENCES schoolfees(Id) ON DELETE CASCADE,
    KEY IX_discounts_SchoolId (SchoolId, AcademicYearId, ClassId),
    KEY IX_discounts_StudentId (StudentId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS collections (
    Id                    BIGINT       NOT NULL PRIMARY KEY,
    SchoolId              BIGINT       NOT NULL,
    AcademicYearId        BIGINT,
    ClassId               BIGINT,
    StudentId             BIGINT,
    SchoolFeeId           BIGINT,
    ServiceRegistrationId BIGINT,
    CashAccount           BIGINT,
    TransactionDate       DATETIME(6)  NOT NULL,
    ReceiptNumber         BIGINT,
    AmountReceived        BIGINT       NOT NULL DEFAULT 0,
    TransactionDetails    TEXT,
    CollectionType        VARCHAR(255) NOT NULL DEFAULT 'Fee',
    IncomeAccount         BIGINT,
    PayerName             TEXT,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE RESTRICT,
    FOREIGN KEY (ClassId) REFERENCES classes(Id),
    FOREIGN KEY (StudentId) REFERENCES students(Id),
    FOREIGN KEY (SchoolFeeId) REFERENCES schoolfees(Id) ON DELETE SET NULL,
    FOREIGN KEY (ServiceRegistrationId) REFERENCES serviceregistration(Id) ON DELETE SET NULL,
    FOREIGN KEY (CashAccount) REFERENCES accounts(Id) ON DELETE RESTRICT,
    FOREIGN KEY (IncomeAccount) REFERENCES accounts(Id) ON DELETE RESTRICT,
    KEY IX_collections_SchoolId (SchoolId, AcademicYearId),
    KEY IX_collections_StudentId (StudentId),
    KEY IX_collections_Receipt (SchoolId, ReceiptNumber),
    KEY IX_collections_Type (SchoolId, CollectionType)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS payments (
    Id                 BIGINT       NOT NULL PRIMARY KEY,
    SchoolId           BIGINT       NOT NULL,
    AcademicYearId     BIGINT,
    CashAccount        BIGINT,
    ExpenseAccount     BIGINT,
    TransactionDate    DATETIME(6)  NOT NULL,
    VoucherNumber      BIGINT,
    AmountPaid         BIGINT       NOT NULL DEFAULT 0,
    TransactionDetails TEXT,
    EmployeeId         BIGINT,
    PaymentType        VARCHAR(255) NOT NULL DEFAULT 'Other',
    PayrollEntryId     BIGINT,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE RESTRICT,
    FOREIGN KEY (CashAccount) REFERENCES accounts(Id) ON DELETE RESTRICT,
    FOREIGN KEY (ExpenseAccount) REFERENCES accounts(Id) ON DELETE RESTRICT,
    KEY IX_payments_SchoolId (SchoolId, AcademicYearId),
    KEY IX_payments_Employee (SchoolId, EmployeeId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Payroll
-- =========================================================

CREATE TABLE IF NOT EXISTS paycomponents (
    Id                BIGINT       NOT NULL PRIMARY KEY,
    SchoolId          BIGINT       NOT NULL,
    ComponentCode     VARCHAR(255) NOT NULL,
    ComponentName     TEXT         NOT NULL,
    ComponentType     VARCHAR(255) NOT NULL DEFAULT 'Earning' CHECK(ComponentType IN ('Earning','Deduction')),
    CalculationMethod VARCHAR(255) NOT NULL DEFAULT 'Fixed' CHECK(CalculationMethod IN ('Fixed','PercentOfBase','PercentOfGross')),
    DefaultValue      DOUBLE       NOT NULL DEFAULT 0,
    IsTaxable         TINYINT(1)   NOT NULL DEFAULT 0,
    IsActive          TINYINT(1)   NOT NULL DEFAULT 1,
    SortOrder         BIGINT       NOT NULL DEFAULT 0,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    UNIQUE KEY UX_paycomponents_SchoolCode (SchoolId, ComponentCode),
    KEY IX_paycomponents_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS employeepayprofile (
    Id                BIGINT      NOT NULL PRIMARY KEY,
    SchoolId          BIGINT      NOT NULL,
    EmployeeId        BIGINT      NOT NULL,
    GradeId           BIGINT,
    CustomBaseSalary  BIGINT,
    BankName          TEXT,
    BankAccountNumber TEXT,
    EffectiveFrom     DATETIME(6) NOT NULL,
    IsActive          TINYINT(1)  NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (EmployeeId) REFERENCES employees(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (GradeId) REFERENCES payrollgrades(Id) ON DELETE SET NULL ON UPDATE CASCADE,
    UNIQUE KEY UX_employeepayprofile_SchoolEmp (SchoolId, EmployeeId),
    KEY IX_employeepayprofile_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS employeecomponentoverrides (
    Id            BIGINT     NOT NULL PRIMARY KEY,
    SchoolId      BIGINT     NOT NULL,
    EmployeeId    BIGINT     NOT NULL,
    ComponentId   BIGINT     NOT NULL,
    OverrideValue DOUBLE,
    IsEnabled     TINYINT(1) NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (EmployeeId) REFERENCES employees(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (ComponentId) REFERENCES paycomponents(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    UNIQUE KEY UX_empcompoverride_EmpComp (SchoolId, EmployeeId, ComponentId),
    KEY IX_empcompoverride_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS payrollperiods (
    Id          BIGINT       NOT NULL PRIMARY KEY,
    SchoolId    BIGINT       NOT NULL,
    PeriodYear  BIGINT       NOT NULL,
    PeriodMonth BIGINT       NOT NULL CHECK(PeriodMonth BETWEEN 1 AND 12),
    PeriodName  TEXT         NOT NULL,
    StartDate   DATETIME(6)  NOT NULL,
    EndDate     DATETIME(6)  NOT NULL,
    Status      VARCHAR(255) NOT NULL DEFAULT 'Draft' CHECK(Status IN ('Draft','Approved','Paid','Archived')),
    ApprovedBy  BIGINT,
    ApprovedAt  DATETIME(6),
    Notes       TEXT,
    CreatedAt   DATETIME(6)  NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt   DATETIME(6)  NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (ApprovedBy) REFERENCES users(Id) ON DELETE SET NULL ON UPDATE CASCADE,
    UNIQUE KEY UX_payrollperiods_SchoolYearMonth (SchoolId, PeriodYear, PeriodMonth),
    KEY IX_payrollperiods_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS payrollentries (
    Id               BIGINT       NOT NULL PRIMARY KEY,
    SchoolId         BIGINT       NOT NULL,
    PayrollPeriodId  BIGINT       NOT NULL,
    EmployeeId       BIGINT       NOT NULL,
    GradeId          BIGINT,
    BaseSalary       BIGINT       NOT NULL DEFAULT 0,
    GrossEarnings    BIGINT       NOT NULL DEFAULT 0,
    TotalDeductions  BIGINT       NOT NULL DEFAULT 0,
    NetSalary        BIGINT       NOT NULL DEFAULT 0,
    Status           VARCHAR(255) NOT NULL DEFAULT 'Pending' CHECK(Status IN ('Pending','Approved','Paid')),
    PaymentDate      DATETIME(6),
    PaymentReference TEXT,
    Notes            TEXT,
    CreatedAt        DATETIME(6)  NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    AmountPaid       BIGINT       NOT NULL DEFAULT 0,
    CreatedBy        BIGINT,
    ApprovedBy       BIGINT,
    ApprovedAt       DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (PayrollPeriodId) REFERENCES payrollperiods(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (EmployeeId) REFERENCES employees(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (GradeId) REFERENCES payrollgrades(Id) ON DELETE SET NULL ON UPDATE CASCADE,
    UNIQUE KEY UX_payrollentries_PeriodEmp (SchoolId, PayrollPeriodId, EmployeeId),
    KEY IX_payrollentries_SchoolId (SchoolId),
    KEY IX_payrollentries_Employee (SchoolId, EmployeeId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS payrollentrylines (
    Id              BIGINT       NOT NULL PRIMARY KEY,
    SchoolId        BIGINT       NOT NULL,
    PayrollEntryId  BIGINT       NOT NULL,
    ComponentId     BIGINT,
    ComponentName   TEXT         NOT NULL,
    LineType        VARCHAR(255) NOT NULL DEFAULT 'Earning' CHECK(LineType IN ('Base','Earning','Deduction')),
    Amount          BIGINT       NOT NULL DEFAULT 0,
    SourceAdvanceId BIGINT,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (PayrollEntryId) REFERENCES payrollentries(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (ComponentId) REFERENCES paycomponents(Id) ON DELETE SET NULL ON UPDATE CASCADE,
    KEY IX_payrollentrylines_SchoolId (SchoolId),
    KEY IX_payrollentrylines_EntryId (PayrollEntryId),
    KEY IX_payrollentrylines_Advance (SourceAdvanceId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS salaryadvances (
    Id              BIGINT       NOT NULL PRIMARY KEY,
    SchoolId        BIGINT       NOT NULL,
    EmployeeId      BIGINT       NOT NULL,
    PaymentId       BIGINT,
    AmountGranted   BIGINT       NOT NULL DEFAULT 0,
    AmountRecovered BIGINT       NOT NULL DEFAULT 0,
    Instalments     BIGINT       NOT NULL DEFAULT 1,
    GrantedOn       DATETIME(6)  NOT NULL,
    Status          VARCHAR(255) NOT NULL DEFAULT 'Outstanding' CHECK(Status IN ('Outstanding','Recovered','Cancelled')),
    Notes           TEXT,
    CreatedAt       DATETIME(6)  NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (EmployeeId) REFERENCES employees(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    FOREIGN KEY (PaymentId) REFERENCES payments(Id) ON DELETE SET NULL ON UPDATE CASCADE,
    KEY IX_salaryadvances_SchoolId (SchoolId),
    KEY IX_salaryadvances_Employee (SchoolId, EmployeeId, Status)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS payrollhistory (
    Id              BIGINT       NOT NULL PRIMARY KEY,
    SchoolId        BIGINT       NOT NULL,
    EventType       VARCHAR(255) NOT NULL,
    EmployeeId      BIGINT,
    PayrollPeriodId BIGINT,
    PayrollEntryId  BIGINT,
    Field           TEXT,
    OldValue        TEXT,
    NewValue        TEXT,
    ChangedBy       BIGINT,
    ChangedAt       DATETIME(6)  NOT NULL,
    Source          TEXT         NOT NULL,
    BatchId         VARCHAR(255) NOT NULL,
    Notes           TEXT,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    KEY IX_payrollhistory_SchoolId (SchoolId),
    KEY IX_payrollhistory_Employee (SchoolId, EmployeeId, ChangedAt),
    KEY IX_payrollhistory_Period (SchoolId, PayrollPeriodId, ChangedAt),
    KEY IX_payrollhistory_Event (SchoolId, EventType, ChangedAt),
    KEY IX_payrollhistory_Batch (BatchId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Posts, notifications, activity
-- =========================================================

CREATE TABLE IF NOT EXISTS posts (
    Id             BIGINT       NOT NULL PRIMARY KEY,
    SchoolId       BIGINT       NOT NULL,
    UserId         BIGINT       NOT NULL,
    CategoryId     BIGINT,
    Title          TEXT         NOT NULL,
    Excerpt        TEXT,
    Content        MEDIUMTEXT   NOT NULL,
    ImageUrl       TEXT,
    Slug           VARCHAR(255) NOT NULL,
    PostType       VARCHAR(255) NOT NULL DEFAULT 'announcement' CHECK(PostType IN ('announcement','news','event','circular','achievement','vacancy')),
    Status         VARCHAR(255) NOT NULL DEFAULT 'draft' CHECK(Status IN ('draft','published','archived')),
    Visibility     VARCHAR(255) DEFAULT 'public' CHECK(Visibility IN ('public','private')),
    IsImportant    TINYINT(1)   DEFAULT 0,
    AllowComments  TINYINT(1)   DEFAULT 1,
    ViewCount      BIGINT       DEFAULT 0,
    CreatedAtUtc   DATETIME(6)  DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAtUtc   DATETIME(6)  DEFAULT CURRENT_TIMESTAMP(6),
    PublishedAtUtc DATETIME(6),
    EventStartUtc  DATETIME(6),
    EventEndUtc    DATETIME(6),
    ExpiresAtUtc   DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (UserId) REFERENCES users(Id) ON DELETE RESTRICT,
    UNIQUE KEY (SchoolId, Slug),
    KEY IX_posts_SchoolId (SchoolId),
    KEY IX_posts_Feed (SchoolId, Status, PublishedAtUtc)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS notifications (
    Id        BIGINT      NOT NULL PRIMARY KEY,
    SchoolId  BIGINT      NOT NULL,
    UserId    BIGINT      NOT NULL,
    Title     TEXT        NOT NULL,
    Message   TEXT,
    IsRead    TINYINT(1)  NOT NULL DEFAULT 0,
    CreatedAt DATETIME(6) NOT NULL,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (UserId) REFERENCES users(Id) ON DELETE CASCADE,
    KEY IX_notifications_User (UserId, SchoolId, IsRead)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS activitylogs (
    Id           BIGINT      NOT NULL PRIMARY KEY,
    SchoolId     BIGINT      NOT NULL,
    UserId       BIGINT,
    ActivityType TEXT        NOT NULL,
    EntityName   TEXT,
    EntityId     BIGINT,
    Description  TEXT,
    IpAddress    TEXT,
    DeviceName   TEXT,
    CreatedAt    DATETIME(6) NOT NULL,
    KEY IX_activitylogs_SchoolId (SchoolId, CreatedAt)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Reports
-- =========================================================

CREATE TABLE IF NOT EXISTS reporttypes (
    Id             BIGINT       NOT NULL PRIMARY KEY,
    Code           VARCHAR(255) NOT NULL UNIQUE,
    Name           TEXT         NOT NULL,
    Description    VARCHAR(255) NOT NULL DEFAULT '',
    Size           TEXT         NOT NULL,
    DataSourceName TEXT         NOT NULL,
    IsSystem       TINYINT(1)   NOT NULL DEFAULT 1
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS reportdesigns (
    Id           BIGINT       NOT NULL PRIMARY KEY,
    ReportTypeId BIGINT       NOT NULL,
    Code         VARCHAR(255) NOT NULL,
    Name         TEXT         NOT NULL,
    Description  VARCHAR(255) NOT NULL DEFAULT '',
    FrxFile      TEXT         NOT NULL,
    IsDefault    TINYINT(1)   NOT NULL DEFAULT 0,
    IsSystem     TINYINT(1)   NOT NULL DEFAULT 1,
    FOREIGN KEY (ReportTypeId) REFERENCES reporttypes(Id) ON DELETE CASCADE,
    UNIQUE KEY (ReportTypeId, Code),
    KEY IX_reportdesigns_ReportTypeId (ReportTypeId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS reportpreferences (
    Id             BIGINT     NOT NULL PRIMARY KEY,
    SchoolId       BIGINT     NOT NULL,
    ReportTypeId   BIGINT     NOT NULL,
    DesignId       BIGINT     NOT NULL,
    SignatoryId    BIGINT,
    ShowStamp      TINYINT(1) NOT NULL DEFAULT 0,
    LetterheadCode TEXT,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (ReportTypeId) REFERENCES reporttypes(Id) ON DELETE CASCADE,
    FOREIGN KEY (DesignId) REFERENCES reportdesigns(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, ReportTypeId),
    KEY IX_reportpreferences_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS reportdesignoverrides (
    Id           BIGINT       NOT NULL PRIMARY KEY,
    SchoolId     BIGINT       NOT NULL,
    ReportTypeId BIGINT       NOT NULL,
    DesignCode   VARCHAR(255) NOT NULL,
    Patch        MEDIUMTEXT   NOT NULL,
    UpdatedAt    DATETIME(6)  NOT NULL,
    UpdatedBy    BIGINT,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (ReportTypeId) REFERENCES reporttypes(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, ReportTypeId, DesignCode),
    KEY IX_reportdesignoverrides_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS schoolreportprofiles (
    Id                         BIGINT      NOT NULL PRIMARY KEY,
    SchoolId                   BIGINT      NOT NULL,
    SchoolNameFr               TEXT,
    ShortName                  TEXT,
    PostalBox                  TEXT,
    Website                    TEXT,
    BankDetails                TEXT,
    BankName                   TEXT,
    BankBranch                 TEXT,
    BankAddress                TEXT,
    BankAccountName            TEXT,
    BankAccountNumber          TEXT,
    BankSwift                  TEXT,
    CountryEn                  TEXT,
    CountryFr                  TEXT,
    NationalMottoEn            TEXT,
    NationalMottoFr            TEXT,
    MinistryEn                 TEXT,
    MinistryFr                 TEXT,
    RegionalDelegationEn       TEXT,
    RegionalDelegationFr       TEXT,
    DivisionalDelegationEn     TEXT,
    DivisionalDelegationFr     TEXT,
    ThemePrimary               TEXT,
    ThemeAccent                TEXT,
    HeadingFont                TEXT,
    BodyFont                   TEXT,
    LetterheadShowMotto        TINYINT(1)  NOT NULL DEFAULT 1,
    LetterheadShowContacts     TINYINT(1)  NOT NULL DEFAULT 1,
    LetterheadShowRegistration TINYINT(1)  NOT NULL DEFAULT 1,
    LetterheadShowDelegations  TINYINT(1)  NOT NULL DEFAULT 1,
    EmblemImage                MEDIUMTEXT,
    CreatedAt                  DATETIME(6) NOT NULL,
    UpdatedAt                  DATETIME(6) NOT NULL,
    DeletedAt                  DATETIME(6),
    RowVersion                 BIGINT      NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_schoolreportprofiles_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS schoolsignatories (
    Id          BIGINT       NOT NULL PRIMARY KEY,
    SchoolId    BIGINT       NOT NULL,
    Kind        VARCHAR(255) NOT NULL DEFAULT 'Signature',
    Name        TEXT         NOT NULL,
    TitleEn     TEXT,
    TitleFr     TEXT,
    IsDefault   TINYINT(1)   NOT NULL DEFAULT 0,
    SortOrder   BIGINT       NOT NULL DEFAULT 0,
    ImageCipher MEDIUMTEXT,
    ImageIv     TEXT,
    ImageTag    TEXT,
    ImageSalt   TEXT,
    ImageSha256 TEXT,
    ImageWidth  BIGINT       NOT NULL DEFAULT 0,
    ImageHeight BIGINT       NOT NULL DEFAULT 0,
    ImageBytes  BIGINT       NOT NULL DEFAULT 0,
    CreatedAt   DATETIME(6)  NOT NULL,
    UpdatedAt   DATETIME(6)  NOT NULL,
    DeletedAt   DATETIME(6),
    RowVersion  BIGINT       NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_schoolsignatories_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS schoolsigningkeys (
    Id        BIGINT      NOT NULL PRIMARY KEY,
    SchoolId  BIGINT      NOT NULL,
    KeyId     BIGINT      NOT NULL,
    Secret    TEXT        NOT NULL,
    CreatedAt DATETIME(6) NOT NULL,
    RetiredAt DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_schoolsigningkeys_School (SchoolId, KeyId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS documentissues (
    Id             BIGINT       NOT NULL PRIMARY KEY,
    SchoolId       BIGINT       NOT NULL,
    Kind           BIGINT       NOT NULL,
    SubjectId      BIGINT       NOT NULL,
    PeriodId       BIGINT       NOT NULL DEFAULT 0,
    AcademicYearId BIGINT,
    Code           VARCHAR(255) NOT NULL,
    IssuedAt       DATETIME(6)  NOT NULL,
    IssuedBy       BIGINT,
    Headline       BIGINT       NOT NULL DEFAULT 0,
    Snapshot       MEDIUMTEXT,
    SupersededAt   DATETIME(6),
    RevokedAt      DATETIME(6),
    RevokedBy      BIGINT,
    ScanCount      BIGINT       NOT NULL DEFAULT 0,
    LastScannedAt  DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, Code),
    KEY IX_documentissues_Subject (SchoolId, Kind, SubjectId, PeriodId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Settings and preferences
-- =========================================================

CREATE TABLE IF NOT EXISTS userpreferences (
    Id              BIGINT       NOT NULL PRIMARY KEY,
    SchoolId        BIGINT       NOT NULL,
    UserId          BIGINT       NOT NULL,
    PreferenceKey   VARCHAR(255) NOT NULL,
    PreferenceValue TEXT,
    UpdatedAt       DATETIME(6),
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (UserId) REFERENCES users(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, UserId, PreferenceKey),
    KEY IX_userpreferences_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS schoolsettings (
    Id           BIGINT       NOT NULL PRIMARY KEY,
    SchoolId     BIGINT       NOT NULL,
    SettingKey   VARCHAR(255) NOT NULL,
    SettingValue TEXT,
    UpdatedAt    DATETIME(6),
    UpdatedBy    BIGINT,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, SettingKey),
    KEY IX_schoolsettings_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS userwhatsapp (
    Id        BIGINT      NOT NULL PRIMARY KEY,
    SchoolId  BIGINT      NOT NULL,
    UserId    BIGINT      NOT NULL,
    Number    TEXT        NOT NULL,
    UpdatedAt DATETIME(6),
    UpdatedBy BIGINT,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (UserId) REFERENCES users(Id) ON DELETE CASCADE,
    UNIQUE KEY (SchoolId, UserId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- =========================================================
-- Timetabling
-- =========================================================

CREATE TABLE IF NOT EXISTS schoolschedulesettings (
    Id                   BIGINT      NOT NULL PRIMARY KEY,
    SchoolId             BIGINT      NOT NULL,
    WorkdaysMask         BIGINT      NOT NULL DEFAULT 31,
    FirstDayOfWeek       BIGINT      NOT NULL DEFAULT 1,
    DefaultPeriodMinutes BIGINT      NOT NULL DEFAULT 60,
    CreatedAt            DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt            DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt            DATETIME(6),
    RowVersion           BIGINT      NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_schoolschedulesettings_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS timetabletypes (
    Id          BIGINT      NOT NULL PRIMARY KEY,
    SchoolId    BIGINT      NOT NULL,
    Name        TEXT        NOT NULL,
    Description TEXT,
    IsSystem    TINYINT(1)  NOT NULL DEFAULT 0,
    CreatedAt   DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt   DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt   DATETIME(6),
    RowVersion  BIGINT      NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_timetabletypes_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS timeslots (
    Id              BIGINT       NOT NULL PRIMARY KEY,
    SchoolId        BIGINT       NOT NULL,
    Name            TEXT         NOT NULL,
    StartTime       VARCHAR(255) NOT NULL,
    EndTime         VARCHAR(255) NOT NULL,
    SlotOrder       BIGINT       NOT NULL DEFAULT 0,
    IsBreak         TINYINT(1)   NOT NULL DEFAULT 0,
    AppliesToTypeId BIGINT,
    CreatedAt       DATETIME(6)  NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt       DATETIME(6)  NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt       DATETIME(6),
    RowVersion      BIGINT       NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AppliesToTypeId) REFERENCES timetabletypes(Id) ON DELETE SET NULL,
    KEY IX_timeslots_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS timeslotdays (
    Id         BIGINT     NOT NULL PRIMARY KEY,
    SchoolId   BIGINT     NOT NULL,
    TimeSlotId BIGINT     NOT NULL,
    DayOfWeek  BIGINT     NOT NULL,
    IsEnabled  TINYINT(1) NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (TimeSlotId) REFERENCES timeslots(Id) ON DELETE CASCADE,
    UNIQUE KEY (TimeSlotId, DayOfWeek),
    KEY IX_timeslotdays_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS rooms (
    Id         BIGINT      NOT NULL PRIMARY KEY,
    SchoolId   BIGINT      NOT NULL,
    Name       TEXT        NOT NULL,
    Capacity   BIGINT,
    RoomType   TEXT,
    IsActive   TINYINT(1)  NOT NULL DEFAULT 1,
    CreatedAt  DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt  DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt  DATETIME(6),
    RowVersion BIGINT      NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    KEY IX_rooms_SchoolId (SchoolId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS teachinggroups (
    Id             BIGINT      NOT NULL PRIMARY KEY,
    SchoolId       BIGINT      NOT NULL,
    AcademicYearId BIGINT      NOT NULL,
    SessionId      BIGINT,
    Name           TEXT        NOT NULL,
    Code           TEXT,
    GroupType      TEXT,
    WeeklyLoad     BIGINT,
    BlockPattern   TEXT,
    SubjectId      BIGINT,
    IsActive       TINYINT(1)  NOT NULL DEFAULT 1,
    CreatedAt      DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt      DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt      DATETIME(6),
    RowVersion     BIGINT      NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (SessionId) REFERENCES sessions(Id) ON DELETE SET NULL,
    KEY IX_teachinggroups_SchoolId (SchoolId, AcademicYearId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS teachinggroupmembers (
    Id              BIGINT      NOT NULL PRIMARY KEY,
    SchoolId        BIGINT      NOT NULL,
    TeachingGroupId BIGINT      NOT NULL,
    ClassId         BIGINT      NOT NULL,
    StudentCount    BIGINT,
    CreatedAt       DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt       DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt       DATETIME(6),
    RowVersion      BIGINT      NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (TeachingGroupId) REFERENCES teachinggroups(Id) ON DELETE CASCADE,
    FOREIGN KEY (ClassId) REFERENCES classes(Id) ON DELETE CASCADE,
    KEY IX_teachinggroupmembers_SchoolId (SchoolId),
    KEY IX_teachinggroupmembers_Group (TeachingGroupId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS teachinggroupteachers (
    Id              BIGINT      NOT NULL PRIMARY KEY,
    SchoolId        BIGINT      NOT NULL,
    TeachingGroupId BIGINT      NOT NULL,
    TeacherId       BIGINT      NOT NULL,
    SortOrder       BIGINT      NOT NULL DEFAULT 0,
    CreatedAt       DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt       DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt       DATETIME(6),
    RowVersion      BIGINT      NOT NULL DEFAULT 1,
    IsAutoAssigned  TINYINT(1)  NOT NULL DEFAULT 0,
    IsMainTeacher   TINYINT(1)  NOT NULL DEFAULT 0,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (TeachingGroupId) REFERENCES teachinggroups(Id) ON DELETE CASCADE,
    FOREIGN KEY (TeacherId) REFERENCES employees(Id) ON DELETE CASCADE,
    UNIQUE KEY (TeachingGroupId, TeacherId),
    KEY IX_teachinggroupteachers_SchoolId (SchoolId),
    KEY IX_teachinggroupteachers_TeacherId (TeacherId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS teacheravailability (
    Id          BIGINT      NOT NULL PRIMARY KEY,
    SchoolId    BIGINT      NOT NULL,
    TeacherId   BIGINT      NOT NULL,
    DayOfWeek   BIGINT      NOT NULL,
    TimeSlotId  BIGINT,
    IsAvailable TINYINT(1)  NOT NULL DEFAULT 1,
    Reason      TEXT,
    CreatedAt   DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt   DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt   DATETIME(6),
    RowVersion  BIGINT      NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (TeacherId) REFERENCES employees(Id) ON DELETE CASCADE,
    FOREIGN KEY (TimeSlotId) REFERENCES timeslots(Id) ON DELETE CASCADE,
    KEY IX_teacheravailability_Teacher (SchoolId, TeacherId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS timetables (
    Id              BIGINT      NOT NULL PRIMARY KEY,
    SchoolId        BIGINT      NOT NULL,
    AcademicYearId  BIGINT      NOT NULL,
    SessionId       BIGINT,
    TimetableTypeId BIGINT,
    ClassId         BIGINT,
    Name            TEXT        NOT NULL,
    IsPublished     TINYINT(1)  NOT NULL DEFAULT 0,
    IsLocked        TINYINT(1)  NOT NULL DEFAULT 0,
    GeneratedByAI   TINYINT(1)  NOT NULL DEFAULT 0,
    CreatedBy       BIGINT,
    CreatedAt       DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt       DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt       DATETIME(6),
    RowVersion      BIGINT      NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (AcademicYearId) REFERENCES academicyears(Id) ON DELETE CASCADE,
    FOREIGN KEY (SessionId) REFERENCES sessions(Id) ON DELETE SET NULL,
    FOREIGN KEY (TimetableTypeId) REFERENCES timetabletypes(Id) ON DELETE SET NULL,
    KEY IX_timetables_SchoolId (SchoolId, AcademicYearId),
    KEY IX_timetables_Class (SchoolId, ClassId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS timetableentries (
    Id              BIGINT       NOT NULL PRIMARY KEY,
    SchoolId        BIGINT       NOT NULL,
    TimetableId     BIGINT       NOT NULL,
    DayOfWeek       BIGINT       NOT NULL,
    TimeSlotId      BIGINT       NOT NULL,
    TeachingGroupId BIGINT,
    TeacherId       BIGINT,
    RoomId          BIGINT,
    Notes           TEXT,
    IsLocked        TINYINT(1)   NOT NULL DEFAULT 0,
    EntryType       TEXT,
    Origin          VARCHAR(255) NOT NULL DEFAULT 'Manual',
    Color           TEXT,
    JointKey        BIGINT,
    CreatedAt       DATETIME(6)  NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    UpdatedAt       DATETIME(6)  NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    DeletedAt       DATETIME(6),
    RowVersion      BIGINT       NOT NULL DEFAULT 1,
    FOREIGN KEY (SchoolId) REFERENCES schools(Id) ON DELETE CASCADE,
    FOREIGN KEY (TimetableId) REFERENCES timetables(Id) ON DELETE CASCADE,
    FOREIGN KEY (TimeSlotId) REFERENCES timeslots(Id) ON DELETE CASCADE,
    FOREIGN KEY (TeachingGroupId) REFERENCES teachinggroups(Id) ON DELETE CASCADE,
    FOREIGN KEY (TeacherId) REFERENCES employees(Id) ON DELETE SET NULL,
    FOREIGN KEY (RoomId) REFERENCES rooms(Id) ON DELETE SET NULL,
    KEY IX_timetableentries_Timetable (SchoolId, TimetableId),
    KEY IX_timetableentries_Joint (SchoolId, JointKey),
    KEY IX_timetableentries_Origin (SchoolId, Origin)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

