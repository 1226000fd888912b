-- The whole schema of the local SQLite file, in the shape the numbered migrations in
-- DatabaseHelper leave an older file at version 79. A new file runs it once; an existing file
-- runs it again after the migrations, so every statement tolerates what already exists.
-- DatabaseHelper strips '--' comments and splits on ';', so neither appears inside a statement.
-- Ids are INTEGER; flags are INTEGER 0/1; times are TEXT; money is INTEGER.

CREATE TABLE IF NOT EXISTS schema_version (
    Version INTEGER NOT NULL
);

-- =========================================================
-- Schools, years, people, roles
-- =========================================================

CREATE TABLE IF NOT EXISTS schools (
    Id                 INTEGER NOT NULL PRIMARY KEY,
    SchoolCode         TEXT    NOT NULL,
    SchoolName         TEXT    NOT NULL,
    Address            TEXT,
    Motto              TEXT,
    Description        TEXT,
    LogoUrl            TEXT,
    RegistrationNumber TEXT,
    TaxCode            TEXT,
    IsActive           INTEGER NOT NULL DEFAULT 1,
    Telephone          TEXT,
    Email              TEXT,
    Level              TEXT    NOT NULL DEFAULT 'Secondary'
);

CREATE TABLE IF NOT EXISTS academicyears (
    Id           INTEGER NOT NULL PRIMARY KEY,
    AcademicYear TEXT    NOT NULL,
    YearStart    TEXT    NOT NULL,
    YearEnd      TEXT    NOT NULL,
    IsRegistered INTEGER NOT NULL DEFAULT 0,
    IsCurrent    INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS schoolregistration (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    IsRegistered   INTEGER NOT NULL DEFAULT 0,
    IsActive       INTEGER NOT NULL DEFAULT 1,
    LicenceCode    TEXT,
    UNIQUE(SchoolId, AcademicYearId)
);

CREATE TABLE IF NOT EXISTS roles (
    Id           INTEGER NOT NULL PRIMARY KEY,
    RoleName     TEXT    NOT NULL UNIQUE,
    Description  TEXT,
    IsSystemRole INTEGER NOT NULL DEFAULT 0,
    IsActive     INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS permissions (
    Id             INTEGER NOT NULL PRIMARY KEY,
    PermissionCode TEXT    NOT NULL UNIQUE,
    PermissionName TEXT    NOT NULL,
    ModuleName     TEXT    NOT NULL,
    Description    TEXT
);

CREATE TABLE IF NOT EXISTS rolepermissions (
    Id           INTEGER NOT NULL PRIMARY KEY,
    RoleId       INTEGER NOT NULL REFERENCES roles(Id)       ON DELETE CASCADE,
    PermissionId INTEGER NOT NULL REFERENCES permissions(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_rolepermissions_RoleId ON rolepermissions(RoleId);

CREATE TABLE IF NOT EXISTS modules (
    Id         INTEGER NOT NULL PRIMARY KEY,
    ModuleCode TEXT    NOT NULL UNIQUE,
    ModuleName TEXT    NOT NULL,
    IconKind   TEXT,
    SortOrder  INTEGER NOT NULL DEFAULT 0,
    IsActive   INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS submodules (
    Id            INTEGER NOT NULL PRIMARY KEY,
    ModuleId      INTEGER NOT NULL REFERENCES modules(Id) ON DELETE CASCADE,
    SubmoduleCode TEXT    NOT NULL UNIQUE,
    SubmoduleName TEXT    NOT NULL,
    PageName      TEXT    NOT NULL,
    IconKind      TEXT,
    SortOrder     INTEGER NOT NULL DEFAULT 0,
    IsActive      INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS submodulepermissions (
    Id           INTEGER NOT NULL PRIMARY KEY,
    SubmoduleId  INTEGER NOT NULL REFERENCES submodules(Id)  ON DELETE CASCADE,
    PermissionId INTEGER NOT NULL REFERENCES permissions(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS users (
    Id                 INTEGER NOT NULL PRIMARY KEY,
    UserName           TEXT    NOT NULL UNIQUE,
    PasswordHash       TEXT    NOT NULL,
    PasswordSalt       TEXT    NOT NULL,
    FirstName          TEXT,
    LastName           TEXT,
    Email              TEXT    UNIQUE,
    Telephone          TEXT,
    Gender             TEXT,
    ImageUrl           TEXT,
    IsActive           INTEGER NOT NULL DEFAULT 1,
    MustChangePassword INTEGER NOT NULL DEFAULT 0,
    LastLoginAt        TEXT,
    CreatedAt          TEXT
);

CREATE TABLE IF NOT EXISTS userschools (
    Id              INTEGER NOT NULL PRIMARY KEY,
    UserId          INTEGER NOT NULL REFERENCES users(Id)         ON DELETE CASCADE,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    AcademicYearId  INTEGER          REFERENCES academicyears(Id) ON DELETE SET NULL,
    IsActive        INTEGER NOT NULL DEFAULT 1,
    IsDefaultSchool INTEGER NOT NULL DEFAULT 0,
    WriterOrdinal   INTEGER
);
CREATE INDEX IF NOT EXISTS IX_userschools_UserId ON userschools(UserId);
CREATE INDEX IF NOT EXISTS IX_userschools_SchoolId ON userschools(SchoolId);
CREATE UNIQUE INDEX IF NOT EXISTS UX_userschools_Ordinal ON userschools(SchoolId, WriterOrdinal);

CREATE TABLE IF NOT EXISTS userschoolroles (
    Id           INTEGER NOT NULL PRIMARY KEY,
    UserSchoolId INTEGER NOT NULL REFERENCES userschools(Id) ON DELETE CASCADE,
    RoleId       INTEGER NOT NULL REFERENCES roles(Id)       ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_userschoolroles_UserSchoolId ON userschoolroles(UserSchoolId);

CREATE TABLE IF NOT EXISTS roleapplications (
    Id          INTEGER NOT NULL PRIMARY KEY,
    SchoolId    INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    UserId      INTEGER NOT NULL REFERENCES users(Id)   ON DELETE CASCADE,
    RoleId      INTEGER NOT NULL REFERENCES roles(Id)   ON DELETE CASCADE,
    Status      TEXT    NOT NULL DEFAULT 'Pending',
    Note        TEXT,
    RequestedAt TEXT    NOT NULL,
    ReviewedBy  INTEGER,
    ReviewedAt  TEXT
);
CREATE INDEX IF NOT EXISTS IX_roleapplications_SchoolId ON roleapplications(SchoolId, Status);

-- =========================================================
-- School structure
-- =========================================================

CREATE TABLE IF NOT EXISTS departments (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    DepartmentCode TEXT    NOT NULL,
    DepartmentName TEXT    NOT NULL,
    Details        TEXT,
    IsActive       INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_departments_SchoolId ON departments(SchoolId);

CREATE TABLE IF NOT EXISTS options (
    Id           INTEGER NOT NULL PRIMARY KEY,
    SchoolId     INTEGER NOT NULL REFERENCES schools(Id)     ON DELETE CASCADE,
    DepartmentId INTEGER NOT NULL REFERENCES departments(Id) ON DELETE RESTRICT,
    OptionCode   TEXT    NOT NULL,
    OptionName   TEXT    NOT NULL,
    IsActive     INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_options_SchoolId ON options(SchoolId);

CREATE TABLE IF NOT EXISTS classes (
    Id          INTEGER NOT NULL PRIMARY KEY,
    SchoolId    INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    OptionId    INTEGER NOT NULL REFERENCES options(Id) ON DELETE RESTRICT,
    ClassCode   TEXT    NOT NULL,
    ClassName   TEXT    NOT NULL,
    NextClassId INTEGER          REFERENCES classes(Id) ON DELETE SET NULL,
    IsActive    INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_classes_SchoolId ON classes(SchoolId);

-- =========================================================
-- Students
-- =========================================================

CREATE TABLE IF NOT EXISTS students (
    Id                  INTEGER NOT NULL PRIMARY KEY,
    SchoolId            INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    StudentCode         TEXT    NOT NULL,
    FirstName           TEXT    NOT NULL DEFAULT 'None',
    LastName            TEXT,
    Gender              TEXT    NOT NULL CHECK(LOWER(Gender) IN ('male', 'female')),
    DateOfBirth         TEXT,
    PlaceOfBirth        TEXT,
    Address             TEXT,
    GovUniqueIdentifier TEXT,
    ImageUrl            TEXT,
    IsActive            INTEGER NOT NULL DEFAULT 1,
    UNIQUE(SchoolId, StudentCode)
);
CREATE INDEX IF NOT EXISTS IX_students_SchoolId ON students(SchoolId);

CREATE TABLE IF NOT EXISTS studentregistration (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    AcademicYearId  INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    ClassId         INTEGER NOT NULL REFERENCES classes(Id)       ON DELETE CASCADE,
    StudentId       INTEGER NOT NULL REFERENCES students(Id)      ON DELETE CASCADE,
    PreviousClassId INTEGER          REFERENCES classes(Id)       ON DELETE SET NULL,
    IsActive        INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_studentregistration_SchoolId ON studentregistration(SchoolId);
CREATE INDEX IF NOT EXISTS IX_studentregistration_Class ON studentregistration(SchoolId, AcademicYearId, ClassId);
CREATE INDEX IF NOT EXISTS IX_studentregistration_StudentId ON studentregistration(StudentId);

CREATE TABLE IF NOT EXISTS parents (
    Id         INTEGER NOT NULL PRIMARY KEY,
    SchoolId   INTEGER NOT NULL REFERENCES schools(Id)   ON DELETE CASCADE,
    UserId     INTEGER          REFERENCES users(Id)     ON DELETE SET NULL,
    StudentId  INTEGER NOT NULL REFERENCES students(Id)  ON DELETE CASCADE,
    ParentType TEXT    NOT NULL DEFAULT 'Guardian'
                       CHECK(ParentType IN ('Father','Mother','Guardian')),
    IsApproved INTEGER NOT NULL DEFAULT 0,
    UNIQUE(SchoolId, UserId, StudentId)
);
CREATE INDEX IF NOT EXISTS IX_parents_SchoolId ON parents(SchoolId);
CREATE INDEX IF NOT EXISTS IX_parents_StudentId ON parents(StudentId);

-- =========================================================
-- Subjects
-- =========================================================

CREATE TABLE IF NOT EXISTS subjectcategories (
    Id            INTEGER NOT NULL PRIMARY KEY,
    SchoolId      INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    CategoryName  TEXT    NOT NULL,
    CategoryOrder INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_subjectcategories_SchoolId ON subjectcategories(SchoolId);

CREATE TABLE IF NOT EXISTS subjects (
    Id           INTEGER NOT NULL PRIMARY KEY,
    SchoolId     INTEGER NOT NULL REFERENCES schools(Id)  ON DELETE CASCADE,
    OptionId     INTEGER NOT NULL REFERENCES options(Id)  ON DELETE RESTRICT,
    CategoryId   INTEGER          REFERENCES subjectcategories(Id) ON DELETE SET NULL,
    SubjectCode  TEXT    NOT NULL,
    SubjectTitle TEXT    NOT NULL,
    GceCode      TEXT,
    Coefficient  INTEGER DEFAULT 2,
    TotalMark    INTEGER,
    IsActive     INTEGER NOT NULL DEFAULT 1,
    UNIQUE(SchoolId, SubjectCode),
    UNIQUE(SchoolId, SubjectCode, SubjectTitle)
);
CREATE INDEX IF NOT EXISTS IX_subjects_SchoolId ON subjects(SchoolId);

CREATE TABLE IF NOT EXISTS subjectregistration (
    Id          INTEGER NOT NULL PRIMARY KEY,
    SchoolId    INTEGER NOT NULL REFERENCES schools(Id)  ON DELETE CASCADE,
    ClassId     INTEGER NOT NULL REFERENCES classes(Id)  ON DELETE CASCADE,
    SubjectId   INTEGER NOT NULL REFERENCES subjects(Id) ON DELETE CASCADE,
    CategoryId  INTEGER          REFERENCES subjectcategories(Id) ON DELETE SET NULL,
    Coefficient INTEGER NOT NULL DEFAULT 1,
    TotalMark   INTEGER,
    IsActive    INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_subjectregistration_SchoolId ON subjectregistration(SchoolId);
CREATE INDEX IF NOT EXISTS IX_subjectregistration_Class ON subjectregistration(SchoolId, ClassId);

CREATE TABLE IF NOT EXISTS sessions (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    SessionName    TEXT    NOT NULL,
    SessionCode    TEXT    NOT NULL DEFAULT '',
    SessionRatio   REAL    NOT NULL DEFAULT 1,
    SessionStart   TEXT,
    SessionEnd     TEXT,
    IsActive       INTEGER NOT NULL DEFAULT 1,
    IsRegular      INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_sessions_SchoolId ON sessions(SchoolId, AcademicYearId);

CREATE TABLE IF NOT EXISTS subjectcompetences (
    Id                    INTEGER NOT NULL PRIMARY KEY,
    SchoolId              INTEGER NOT NULL REFERENCES schools(Id)             ON DELETE CASCADE,
    SubjectRegistrationId INTEGER NOT NULL REFERENCES subjectregistration(Id) ON DELETE CASCADE,
    SessionId             INTEGER          REFERENCES sessions(Id)            ON DELETE CASCADE,
    Competence            TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_subjectcompetences_SchoolId ON subjectcompetences(SchoolId);

-- =========================================================
-- Staff
-- =========================================================

CREATE TABLE IF NOT EXISTS payrollgrades (
    Id         INTEGER NOT NULL PRIMARY KEY,
    SchoolId   INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    GradeCode  TEXT    NOT NULL,
    GradeName  TEXT    NOT NULL,
    BaseSalary INTEGER NOT NULL DEFAULT 0,
    IsActive   INTEGER NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_payrollgrades_SchoolCode ON payrollgrades(SchoolId, GradeCode);
CREATE INDEX IF NOT EXISTS IX_payrollgrades_SchoolId ON payrollgrades(SchoolId);

CREATE TABLE IF NOT EXISTS employees (
    Id                INTEGER NOT NULL PRIMARY KEY,
    SchoolId          INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    UserSchoolId      INTEGER          REFERENCES userschools(Id)   ON DELETE SET NULL,
    DepartmentId      INTEGER          REFERENCES departments(Id)   ON DELETE SET NULL,
    AcademicYearId    INTEGER          REFERENCES academicyears(Id) ON DELETE SET NULL,
    GradeId           INTEGER          REFERENCES payrollgrades(Id) ON DELETE SET NULL,
    EmploymentTypeId  INTEGER,
    DateOfRecruitment TEXT,
    IsActive          INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_employees_SchoolId ON employees(SchoolId);
CREATE INDEX IF NOT EXISTS IX_employees_UserSchoolId ON employees(UserSchoolId);

CREATE TABLE IF NOT EXISTS subjectteachers (
    Id                    INTEGER NOT NULL PRIMARY KEY,
    SchoolId              INTEGER NOT NULL REFERENCES schools(Id)             ON DELETE CASCADE,
    AcademicYearId        INTEGER NOT NULL REFERENCES academicyears(Id)       ON DELETE CASCADE,
    ClassId               INTEGER NOT NULL REFERENCES classes(Id)             ON DELETE CASCADE,
    SubjectRegistrationId INTEGER NOT NULL REFERENCES subjectregistration(Id) ON DELETE CASCADE,
    EmployeeId            INTEGER NOT NULL REFERENCES employees(Id)           ON DELETE CASCADE,
    IsMainTeacher         INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_subjectteachers_SchoolId ON subjectteachers(SchoolId, AcademicYearId);
CREATE INDEX IF NOT EXISTS IX_subjectteachers_EmployeeId ON subjectteachers(EmployeeId);

CREATE TABLE IF NOT EXISTS teachingrequests (
    Id                    INTEGER NOT NULL PRIMARY KEY,
    SchoolId              INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    AcademicYearId        INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    EmployeeId            INTEGER NOT NULL REFERENCES employees(Id) ON DELETE CASCADE,
    ClassId               INTEGER NOT NULL REFERENCES classes(Id) ON DELETE CASCADE,
    SubjectId             INTEGER REFERENCES subjects(Id) ON DELETE CASCADE,
    ProposedTitle         TEXT,
    ProposedCode          TEXT,
    ProposedCategoryId    INTEGER REFERENCES subjectcategories(Id) ON DELETE SET NULL,
    Coefficient           INTEGER NOT NULL DEFAULT 1,
    TotalMark             INTEGER,
    Status                TEXT    NOT NULL DEFAULT 'Pending',
    Note                  TEXT,
    ReviewNote            TEXT,
    RequestedAt           TEXT    NOT NULL,
    ReviewedBy            INTEGER,
    ReviewedAt            TEXT,
    SubjectRegistrationId INTEGER,
    EnrolledCount         INTEGER NOT NULL DEFAULT 0,
    UNIQUE(SchoolId, AcademicYearId, EmployeeId, ClassId, SubjectId)
);
CREATE INDEX IF NOT EXISTS IX_teachingrequests_SchoolStatus ON teachingrequests(SchoolId, Status);

-- =========================================================
-- Exams and marks
-- =========================================================

CREATE TABLE IF NOT EXISTS examinations (
    Id        INTEGER NOT NULL PRIMARY KEY,
    SchoolId  INTEGER NOT NULL REFERENCES schools(Id)  ON DELETE CASCADE,
    SessionId INTEGER NOT NULL REFERENCES sessions(Id) ON DELETE CASCADE,
    ExamCode  TEXT    NOT NULL DEFAULT '',
    ExamName  TEXT    NOT NULL,
    ExamRatio REAL    NOT NULL DEFAULT 1,
    ExamTotal INTEGER NOT NULL DEFAULT 20,
    IsActive  INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_examinations_SchoolId ON examinations(SchoolId);

CREATE TABLE IF NOT EXISTS examregistration (
    Id            INTEGER NOT NULL PRIMARY KEY,
    SchoolId      INTEGER NOT NULL REFERENCES schools(Id)      ON DELETE CASCADE,
    ClassId       INTEGER NOT NULL REFERENCES classes(Id)      ON DELETE CASCADE,
    ExamId        INTEGER NOT NULL REFERENCES examinations(Id) ON DELETE CASCADE,
    GradingSystem TEXT    NOT NULL DEFAULT 'Default',
    IsActive      INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_examregistration_SchoolId ON examregistration(SchoolId, ClassId);

CREATE TABLE IF NOT EXISTS courseenrollment (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    ClassId        INTEGER NOT NULL REFERENCES classes(Id)       ON DELETE CASCADE,
    SubjectId      INTEGER NOT NULL REFERENCES subjects(Id)      ON DELETE CASCADE,
    ExamId         INTEGER NOT NULL REFERENCES examinations(Id)  ON DELETE CASCADE,
    StudentId      INTEGER NOT NULL REFERENCES students(Id)      ON DELETE CASCADE,
    TotalMark      REAL    NOT NULL DEFAULT 20,
    StudentMark    REAL,
    MarkStatus     TEXT    NOT NULL DEFAULT 'Pending',
    EnteredBy      INTEGER,
    EnteredAt      TEXT,
    ApprovedBy     INTEGER,
    ApprovedAt     TEXT
);
CREATE INDEX IF NOT EXISTS IX_courseenrollment_SchoolId ON courseenrollment(SchoolId, AcademicYearId, ClassId);
CREATE INDEX IF NOT EXISTS IX_courseenrollment_Student ON courseenrollment(StudentId, ExamId);
CREATE INDEX IF NOT EXISTS IX_courseenrollment_Status ON courseenrollment(SchoolId, MarkStatus);

CREATE TABLE IF NOT EXISTS markhistory (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    EnrollmentId   INTEGER NOT NULL,
    AcademicYearId INTEGER NOT NULL,
    ClassId        INTEGER NOT NULL,
    SubjectId      INTEGER NOT NULL,
    ExamId         INTEGER NOT NULL,
    StudentId      INTEGER NOT NULL,
    OldMark        REAL,
    NewMark        REAL,
    OldStatus      TEXT,
    NewStatus      TEXT    NOT NULL DEFAULT 'Pending',
    ChangedBy      INTEGER,
    ChangedAt      TEXT    NOT NULL,
    Source         TEXT    NOT NULL DEFAULT 'unknown',
    BatchId        TEXT    NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_markhistory_Enrollment ON markhistory(SchoolId, EnrollmentId);
CREATE INDEX IF NOT EXISTS IX_markhistory_Changed ON markhistory(SchoolId, ChangedAt);

CREATE TABLE IF NOT EXISTS markdeadlines (
    Id           INTEGER NOT NULL PRIMARY KEY,
    SchoolId     INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    ExamId       INTEGER NOT NULL REFERENCES examinations(Id) ON DELETE CASCADE,
    ClosesAt     TEXT    NOT NULL,
    Note         TEXT,
    SetBy        INTEGER,
    SetAt        TEXT,
    AnnouncedFor TEXT,
    RemindedFor  TEXT,
    UNIQUE(SchoolId, ExamId)
);
CREATE INDEX IF NOT EXISTS IX_markdeadlines_SchoolId ON markdeadlines(SchoolId);

CREATE TABLE IF NOT EXISTS markdeadlineextensions (
    Id         INTEGER NOT NULL PRIMARY KEY,
    SchoolId   INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    ExamId     INTEGER NOT NULL REFERENCES examinations(Id) ON DELETE CASCADE,
    EmployeeId INTEGER REFERENCES employees(Id) ON DELETE CASCADE,
    ClassId    INTEGER REFERENCES classes(Id) ON DELETE CASCADE,
    ClosesAt   TEXT    NOT NULL,
    Reason     TEXT,
    GrantedBy  INTEGER,
    GrantedAt  TEXT
);
CREATE INDEX IF NOT EXISTS IX_markdeadlineextensions_SchoolExam ON markdeadlineextensions(SchoolId, ExamId);

CREATE TABLE IF NOT EXISTS subjectexemptions (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    ClassId        INTEGER NOT NULL REFERENCES classes(Id) ON DELETE CASCADE,
    SubjectId      INTEGER NOT NULL REFERENCES subjects(Id) ON DELETE CASCADE,
    StudentId      INTEGER NOT NULL REFERENCES students(Id) ON DELETE CASCADE,
    Reason         TEXT,
    SetBy          INTEGER,
    SetAt          TEXT,
    UNIQUE(SchoolId, AcademicYearId, ClassId, SubjectId, StudentId)
);
CREATE INDEX IF NOT EXISTS IX_subjectexemptions_Lookup ON subjectexemptions(SchoolId, AcademicYearId, ClassId, SubjectId);

CREATE TABLE IF NOT EXISTS enrolmentdrops (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    BatchId        TEXT    NOT NULL,
    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    ClassId        INTEGER NOT NULL REFERENCES classes(Id) ON DELETE CASCADE,
    SubjectId      INTEGER NOT NULL REFERENCES subjects(Id) ON DELETE CASCADE,
    ExamId         INTEGER NOT NULL REFERENCES examinations(Id) ON DELETE CASCADE,
    StudentId      INTEGER NOT NULL REFERENCES students(Id) ON DELETE CASCADE,
    TotalMark      REAL,
    DroppedBy      INTEGER,
    DroppedAt      TEXT    NOT NULL,
    RestoredAt     TEXT
);
CREATE INDEX IF NOT EXISTS IX_enrolmentdrops_Batch ON enrolmentdrops(SchoolId, BatchId);
CREATE INDEX IF NOT EXISTS IX_enrolmentdrops_Recent ON enrolmentdrops(SchoolId, AcademicYearId, DroppedAt);

CREATE TABLE IF NOT EXISTS graderemarks (
    Id         INTEGER NOT NULL PRIMARY KEY,
    SchoolId   INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    ClassId    INTEGER REFERENCES classes(Id) ON DELETE CASCADE,
    MinAverage REAL    NOT NULL,
    MaxAverage REAL    NOT NULL,
    RemarkEn   TEXT    NOT NULL DEFAULT '',
    RemarkFr   TEXT    NOT NULL DEFAULT '',
    Code       TEXT    NOT NULL DEFAULT '',
    IsActive   INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_graderemarks_SchoolId ON graderemarks(SchoolId);
CREATE INDEX IF NOT EXISTS IX_graderemarks_ClassId ON graderemarks(ClassId);

CREATE TABLE IF NOT EXISTS promotionrules (
    Id                INTEGER NOT NULL PRIMARY KEY,
    SchoolId          INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    ClassId           INTEGER NOT NULL REFERENCES classes(Id) ON DELETE CASCADE,
    RuleOrder         INTEGER NOT NULL DEFAULT 1,
    MinAverage        REAL,
    MinSubjectsPassed INTEGER,
    Combine           TEXT    NOT NULL DEFAULT 'And',
    Outcome           TEXT    NOT NULL DEFAULT 'Promoted',
    Comment           TEXT    NOT NULL DEFAULT '',
    IsActive          INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_promotionrules_SchoolId ON promotionrules(SchoolId);
CREATE INDEX IF NOT EXISTS IX_promotionrules_ClassId ON promotionrules(SchoolId, ClassId, RuleOrder);

-- =========================================================
-- Finance
-- =========================================================

CREATE TABLE IF NOT EXISTS accounts (
    Id          INTEGER NOT NULL PRIMARY KEY,
    SchoolId    INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    AccountType TEXT    NOT NULL,
    AccountCode INTEGER NOT NULL,
    AccountName TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_accounts_SchoolId ON accounts(SchoolId);

CREATE TABLE IF NOT EXISTS fees (
    Id        INTEGER NOT NULL PRIMARY KEY,
    SchoolId  INTEGER NOT NULL REFERENCES schools(Id)  ON DELETE CASCADE,
    AccountId INTEGER          REFERENCES accounts(Id) ON DELETE RESTRICT,
    FeeCode   TEXT    NOT NULL,
    FeeName   TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_fees_SchoolId ON fees(SchoolId);

CREATE TABLE IF NOT EXISTS schoolfees (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    ClassId        INTEGER NOT NULL REFERENCES classes(Id)       ON DELETE CASCADE,
    FeeId          INTEGER NOT NULL REFERENCES fees(Id)          ON DELETE CASCADE,
    FeeAmount      INTEGER NOT NULL DEFAULT 0,
    IsCompulsory   INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_schoolfees_SchoolId ON schoolfees(SchoolId, AcademicYearId, ClassId);

CREATE TABLE IF NOT EXISTS services (
    Id          INTEGER NOT NULL PRIMARY KEY,
    SchoolId    INTEGER NOT NULL REFERENCES schools(Id)  ON DELETE CASCADE,
    AccountId   INTEGER          REFERENCES accounts(Id) ON DELETE RESTRICT,
    ServiceName TEXT    NOT NULL,
    Description TEXT,
    IsActive    INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_services_SchoolId ON services(SchoolId);

CREATE TABLE IF NOT EXISTS serviceregistration (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    ClassId        INTEGER NOT NULL REFERENCES classes(Id)       ON DELETE CASCADE,
    ServiceId      INTEGER NOT NULL REFERENCES services(Id)      ON DELETE CASCADE,
    ServiceAmount  INTEGER NOT NULL DEFAULT 0,
    IsCompulsory   INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_serviceregistration_SchoolId ON serviceregistration(SchoolId, AcademicYearId, ClassId);

CREATE TABLE IF NOT EXISTS serviceenrollment (
    Id                    INTEGER NOT NULL PRIMARY KEY,
    SchoolId              INTEGER NOT NULL REFERENCES schools(Id)             ON DELETE CASCADE,
    AcademicYearId        INTEGER NOT NULL REFERENCES academicyears(Id)       ON DELETE CASCADE,
    ClassId               INTEGER NOT NULL REFERENCES classes(Id)             ON DELETE CASCADE,
    StudentId             INTEGER NOT NULL REFERENCES students(Id)            ON DELETE CASCADE,
    ServiceRegistrationId INTEGER NOT NULL REFERENCES serviceregistration(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_serviceenrollment_SchoolId ON serviceenrollment(SchoolId, AcademicYearId, ClassId);
CREATE INDEX IF NOT EXISTS IX_serviceenrollment_StudentId ON serviceenrollment(StudentId);

CREATE TABLE IF NOT EXISTS discounts (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    ClassId        INTEGER NOT NULL REFERENCES classes(Id)       ON DELETE CASCADE,
    StudentId      INTEGER NOT NULL REFERENCES students(Id),
    SchoolFeeId    INTEGER NOT NULL REFERENCES schoolfees(Id)    ON DELETE CASCADE,
    DiscountAmount INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_discounts_SchoolId ON discounts(SchoolId, AcademicYearId, ClassId);
CREATE INDEX IF NOT EXISTS IX_discounts_StudentId ON discounts(StudentId);

CREATE TABLE IF NOT EXISTS collections (
    Id                    INTEGER NOT NULL PRIMARY KEY,
    SchoolId              INTEGER NOT NULL REFERENCES schools(Id)             ON DELETE CASCADE,
    AcademicYearId        INTEGER          REFERENCES academicyears(Id)       ON DELETE RESTRICT,
    ClassId               INTEGER          REFERENCES classes(Id),
    StudentId             INTEGER          REFERENCES students(Id),
    SchoolFeeId           INTEGER          REFERENCES schoolfees(Id)          ON DELETE SET NULL,
    ServiceRegistrationId INTEGER          REFERENCES serviceregistration(Id) ON DELETE SET NULL,
    CashAccount           INTEGER          REFERENCES accounts(Id)            ON DELETE RESTRICT,
    TransactionDate       TEXT    NOT NULL,
    ReceiptNumber         INTEGER,
    AmountReceived        INTEGER NOT NULL DEFAULT 0,
    TransactionDetails    TEXT,
    CollectionType        TEXT    NOT NULL DEFAULT 'Fee',
    IncomeAccount         INTEGER          REFERENCES accounts(Id)            ON DELETE RESTRICT,
    PayerName             TEXT
);
CREATE INDEX IF NOT EXISTS IX_collections_SchoolId ON collections(SchoolId, AcademicYearId);
CREATE INDEX IF NOT EXISTS IX_collections_StudentId ON collections(StudentId);
CREATE INDEX IF NOT EXISTS IX_collections_Receipt ON collections(SchoolId, ReceiptNumber);
CREATE INDEX IF NOT EXISTS IX_collections_Type ON collections(SchoolId, CollectionType);

CREATE TABLE IF NOT EXISTS payments (
    Id                 INTEGER NOT NULL PRIMARY KEY,
    SchoolId           INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE,
    AcademicYearId     INTEGER          REFERENCES academicyears(Id) ON DELETE RESTRICT,
    CashAccount        INTEGER          REFERENCES accounts(Id)      ON DELETE RESTRICT,
    ExpenseAccount     INTEGER          REFERENCES accounts(Id)      ON DELETE RESTRICT,
    TransactionDate    TEXT    NOT NULL,
    VoucherNumber      INTEGER,
    AmountPaid         INTEGER NOT NULL DEFAULT 0,
    TransactionDetails TEXT,
    EmployeeId         INTEGER,
    PaymentType        TEXT    NOT NULL DEFAULT 'Other',
    PayrollEntryId     INTEGER
);
CREATE INDEX IF NOT EXISTS IX_payments_SchoolId ON payments(SchoolId, AcademicYearId);
CREATE INDEX IF NOT EXISTS IX_payments_Employee ON payments(SchoolId, EmployeeId);

-- =========================================================
-- Payroll
-- =========================================================

CREATE TABLE IF NOT EXISTS paycomponents (
    Id                INTEGER NOT NULL PRIMARY KEY,
    SchoolId          INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    ComponentCode     TEXT    NOT NULL,
    ComponentName     TEXT    NOT NULL,
    ComponentType     TEXT    NOT NULL DEFAULT 'Earning'
        CHECK(ComponentType IN ('Earning','Deduction')),
    CalculationMethod TEXT    NOT NULL DEFAULT 'Fixed'
        CHECK(CalculationMethod IN ('Fixed','PercentOfBase','PercentOfGross')),
    DefaultValue      REAL    NOT NULL DEFAULT 0,
    IsTaxable         INTEGER NOT NULL DEFAULT 0,
    IsActive          INTEGER NOT NULL DEFAULT 1,
    SortOrder         INTEGER NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_paycomponents_SchoolCode ON paycomponents(SchoolId, ComponentCode);
CREATE INDEX IF NOT EXISTS IX_paycomponents_SchoolId ON paycomponents(SchoolId);

CREATE TABLE IF NOT EXISTS employeepayprofile (
    Id                INTEGER NOT NULL PRIMARY KEY,
    SchoolId          INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE  ON UPDATE CASCADE,
    EmployeeId        INTEGER NOT NULL REFERENCES employees(Id)     ON DELETE CASCADE  ON UPDATE CASCADE,
    GradeId           INTEGER          REFERENCES payrollgrades(Id) ON DELETE SET NULL ON UPDATE CASCADE,
    CustomBaseSalary  INTEGER,
    BankName          TEXT,
    BankAccountNumber TEXT,
    EffectiveFrom     TEXT    NOT NULL,
    IsActive          INTEGER NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_employeepayprofile_SchoolEmp ON employeepayprofile(SchoolId, EmployeeId);
CREATE INDEX IF NOT EXISTS IX_employeepayprofile_SchoolId ON employeepayprofile(SchoolId);

CREATE TABLE IF NOT EXISTS employeecomponentoverrides (
    Id            INTEGER NOT NULL PRIMARY KEY,
    SchoolId      INTEGER NOT NULL REFERENCES schools(Id)       ON DELETE CASCADE ON UPDATE CASCADE,
    EmployeeId    INTEGER NOT NULL REFERENCES employees(Id)     ON DELETE CASCADE ON UPDATE CASCADE,
    ComponentId   INTEGER NOT NULL REFERENCES paycomponents(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    OverrideValue REAL,
    IsEnabled     INTEGER NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_empcompoverride_EmpComp ON employeecomponentoverrides(SchoolId, EmployeeId, ComponentId);
CREATE INDEX IF NOT EXISTS IX_empcompoverride_SchoolId ON employeecomponentoverrides(SchoolId);

CREATE TABLE IF NOT EXISTS payrollperiods (
    Id          INTEGER NOT NULL PRIMARY KEY,
    SchoolId    INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    PeriodYear  INTEGER NOT NULL,
    PeriodMonth INTEGER NOT NULL CHECK(PeriodMonth BETWEEN 1 AND 12),
    PeriodName  TEXT    NOT NULL,
    StartDate   TEXT    NOT NULL,
    EndDate     TEXT    NOT NULL,
    Status      TEXT    NOT NULL DEFAULT 'Draft'
        CHECK(Status IN ('Draft','Approved','Paid','Archived')),
    ApprovedBy  INTEGER REFERENCES users(Id) ON DELETE SET NULL ON UPDATE CASCADE,
    ApprovedAt  TEXT,
    Notes       TEXT,
    CreatedAt   TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt   TEXT    NOT NULL DEFAULT (datetime('now'))
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_payrollperiods_SchoolYearMonth ON payrollperiods(SchoolId, PeriodYear, PeriodMonth);
CREATE INDEX IF NOT EXISTS IX_payrollperiods_SchoolId ON payrollperiods(SchoolId);

CREATE TABLE IF NOT EXISTS payrollentries (
    Id               INTEGER NOT NULL PRIMARY KEY,
    SchoolId         INTEGER NOT NULL REFERENCES schools(Id)        ON DELETE CASCADE  ON UPDATE CASCADE,
    PayrollPeriodId  INTEGER NOT NULL REFERENCES payrollperiods(Id) ON DELETE CASCADE  ON UPDATE CASCADE,
    EmployeeId       INTEGER NOT NULL REFERENCES employees(Id)      ON DELETE CASCADE  ON UPDATE CASCADE,
    GradeId          INTEGER          REFERENCES payrollgrades(Id)  ON DELETE SET NULL ON UPDATE CASCADE,
    BaseSalary       INTEGER NOT NULL DEFAULT 0,
    GrossEarnings    INTEGER NOT NULL DEFAULT 0,
    TotalDeductions  INTEGER NOT NULL DEFAULT 0,
    NetSalary        INTEGER NOT NULL DEFAULT 0,
    Status           TEXT    NOT NULL DEFAULT 'Pending'
        CHECK(Status IN ('Pending','Approved','Paid')),
    PaymentDate      TEXT,
    PaymentReference TEXT,
    Notes            TEXT,
    CreatedAt        TEXT    NOT NULL DEFAULT (datetime('now')),
    AmountPaid       INTEGER NOT NULL DEFAULT 0,
    CreatedBy        INTEGER,
    ApprovedBy       INTEGER,
    ApprovedAt       TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS UX_payrollentries_PeriodEmp ON payrollentries(SchoolId, PayrollPeriodId, EmployeeId);
CREATE INDEX IF NOT EXISTS IX_payrollentries_SchoolId ON payrollentries(SchoolId);
CREATE INDEX IF NOT EXISTS IX_payrollentries_Employee ON payrollentries(SchoolId, EmployeeId);

CREATE TABLE IF NOT EXISTS payrollentrylines (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id)        ON DELETE CASCADE  ON UPDATE CASCADE,
    PayrollEntryId  INTEGER NOT NULL REFERENCES payrollentries(Id) ON DELETE CASCADE  ON UPDATE CASCADE,
    ComponentId     INTEGER          REFERENCES paycomponents(Id)  ON DELETE SET NULL ON UPDATE CASCADE,
    ComponentName   TEXT    NOT NULL,
    LineType        TEXT    NOT NULL DEFAULT 'Earning'
        CHECK(LineType IN ('Base','Earning','Deduction')),
    Amount          INTEGER NOT NULL DEFAULT 0,
    SourceAdvanceId INTEGER
);
CREATE INDEX IF NOT EXISTS IX_payrollentrylines_SchoolId ON payrollentrylines(SchoolId);
CREATE INDEX IF NOT EXISTS IX_payrollentrylines_EntryId ON payrollentrylines(PayrollEntryId);
CREATE INDEX IF NOT EXISTS IX_payrollentrylines_Advance ON payrollentrylines(SourceAdvanceId);

CREATE TABLE IF NOT EXISTS salaryadvances (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id)   ON DELETE CASCADE  ON UPDATE CASCADE,
    EmployeeId      INTEGER NOT NULL REFERENCES employees(Id) ON DELETE CASCADE  ON UPDATE CASCADE,
    PaymentId       INTEGER          REFERENCES payments(Id)  ON DELETE SET NULL ON UPDATE CASCADE,
    AmountGranted   INTEGER NOT NULL DEFAULT 0,
    AmountRecovered INTEGER NOT NULL DEFAULT 0,
    Instalments     INTEGER NOT NULL DEFAULT 1,
    GrantedOn       TEXT    NOT NULL,
    Status          TEXT    NOT NULL DEFAULT 'Outstanding'
        CHECK(Status IN ('Outstanding','Recovered','Cancelled')),
    Notes           TEXT,
    CreatedAt       TEXT    NOT NULL DEFAULT (datetime('now'))
);
CREATE INDEX IF NOT EXISTS IX_salaryadvances_SchoolId ON salaryadvances(SchoolId);
CREATE INDEX IF NOT EXISTS IX_salaryadvances_Employee ON salaryadvances(SchoolId, EmployeeId, Status);

CREATE TABLE IF NOT EXISTS payrollhistory (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE ON UPDATE CASCADE,
    EventType       TEXT    NOT NULL,
    EmployeeId      INTEGER,
    PayrollPeriodId INTEGER,
    PayrollEntryId  INTEGER,
    Field           TEXT,
    OldValue        TEXT,
    NewValue        TEXT,
    ChangedBy       INTEGER,
    ChangedAt       TEXT    NOT NULL,
    Source          TEXT    NOT NULL,
    BatchId         TEXT    NOT NULL,
    Notes           TEXT
);
CREATE INDEX IF NOT EXISTS IX_payrollhistory_SchoolId ON payrollhistory(SchoolId);
CREATE INDEX IF NOT EXISTS IX_payrollhistory_Employee ON payrollhistory(SchoolId, EmployeeId, ChangedAt);
CREATE INDEX IF NOT EXISTS IX_payrollhistory_Period ON payrollhistory(SchoolId, PayrollPeriodId, ChangedAt);
CREATE INDEX IF NOT EXISTS IX_payrollhistory_Event ON payrollhistory(SchoolId, EventType, ChangedAt);
CREATE INDEX IF NOT EXISTS IX_payrollhistory_Batch ON payrollhistory(BatchId);

-- =========================================================
-- Posts, notifications, activity
-- =========================================================

CREATE TABLE IF NOT EXISTS posts (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    UserId         INTEGER NOT NULL REFERENCES users(Id) ON DELETE RESTRICT,
    CategoryId     INTEGER,
    Title          TEXT    NOT NULL,
    Excerpt        TEXT,
    Content        TEXT    NOT NULL,
    ImageUrl       TEXT,
    Slug           TEXT    NOT NULL,
    PostType       TEXT    NOT NULL DEFAULT 'announcement'
        CHECK(PostType IN ('announcement','news','event','circular','achievement','vacancy')),
    Status         TEXT    NOT NULL DEFAULT 'draft'
        CHECK(Status IN ('draft','published','archived')),
    Visibility     TEXT DEFAULT 'public'
        CHECK(Visibility IN ('public','private')),
    IsImportant    INTEGER DEFAULT 0,
    AllowComments  INTEGER DEFAULT 1,
    ViewCount      INTEGER DEFAULT 0,
    CreatedAtUtc   TEXT DEFAULT CURRENT_TIMESTAMP,
    UpdatedAtUtc   TEXT DEFAULT CURRENT_TIMESTAMP,
    PublishedAtUtc TEXT,
    EventStartUtc  TEXT,
    EventEndUtc    TEXT,
    ExpiresAtUtc   TEXT,
    UNIQUE(SchoolId, Slug)
);
CREATE INDEX IF NOT EXISTS IX_posts_SchoolId ON posts(SchoolId);
CREATE INDEX IF NOT EXISTS IX_posts_Feed ON posts(SchoolId, Status, PublishedAtUtc);

CREATE TABLE IF NOT EXISTS notifications (
    Id        INTEGER NOT NULL PRIMARY KEY,
    SchoolId  INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    UserId    INTEGER NOT NULL REFERENCES users(Id)   ON DELETE CASCADE,
    Title     TEXT    NOT NULL,
    Message   TEXT,
    IsRead    INTEGER NOT NULL DEFAULT 0,
    CreatedAt TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_notifications_User ON notifications(UserId, SchoolId, IsRead);

CREATE TABLE IF NOT EXISTS activitylogs (
    Id           INTEGER NOT NULL PRIMARY KEY,
    SchoolId     INTEGER NOT NULL,
    UserId       INTEGER,
    ActivityType TEXT    NOT NULL,
    EntityName   TEXT,
    EntityId     INTEGER,
    Description  TEXT,
    IpAddress    TEXT,
    DeviceName   TEXT,
    CreatedAt    TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_activitylogs_SchoolId ON activitylogs(SchoolId, CreatedAt);

-- =========================================================
-- Reports
-- =========================================================

CREATE TABLE IF NOT EXISTS reporttypes (
    Id             INTEGER NOT NULL PRIMARY KEY,
    Code           TEXT    NOT NULL UNIQUE,
    Name           TEXT    NOT NULL,
    Description    TEXT    NOT NULL DEFAULT '',
    Size           TEXT    NOT NULL,
    DataSourceName TEXT    NOT NULL,
    IsSystem       INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS reportdesigns (
    Id           INTEGER NOT NULL PRIMARY KEY,
    ReportTypeId INTEGER NOT NULL REFERENCES reporttypes(Id) ON DELETE CASCADE,
    Code         TEXT    NOT NULL,
    Name         TEXT    NOT NULL,
    Description  TEXT    NOT NULL DEFAULT '',
    FrxFile      TEXT    NOT NULL,
    IsDefault    INTEGER NOT NULL DEFAULT 0,
    IsSystem     INTEGER NOT NULL DEFAULT 1,
    UNIQUE(ReportTypeId, Code)
);
CREATE INDEX IF NOT EXISTS IX_reportdesigns_ReportTypeId ON reportdesigns(ReportTypeId);

CREATE TABLE IF NOT EXISTS reportpreferences (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    ReportTypeId   INTEGER NOT NULL REFERENCES reporttypes(Id) ON DELETE CASCADE,
    DesignId       INTEGER NOT NULL REFERENCES reportdesigns(Id) ON DELETE CASCADE,
    SignatoryId    INTEGER,
    ShowStamp      INTEGER NOT NULL DEFAULT 0,
    LetterheadCode TEXT,
    UNIQUE(SchoolId, ReportTypeId)
);
CREATE INDEX IF NOT EXISTS IX_reportpreferences_SchoolId ON reportpreferences(SchoolId);

CREATE TABLE IF NOT EXISTS reportdesignoverrides (
    Id           INTEGER NOT NULL PRIMARY KEY,
    SchoolId     INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    ReportTypeId INTEGER NOT NULL REFERENCES reporttypes(Id) ON DELETE CASCADE,
    DesignCode   TEXT    NOT NULL,
    Patch        TEXT    NOT NULL,
    UpdatedAt    TEXT    NOT NULL,
    UpdatedBy    INTEGER,
    UNIQUE(SchoolId, ReportTypeId, DesignCode)
);
CREATE INDEX IF NOT EXISTS IX_reportdesignoverrides_SchoolId ON reportdesignoverrides(SchoolId);

CREATE TABLE IF NOT EXISTS schoolreportprofiles (
    Id                         INTEGER NOT NULL PRIMARY KEY,
    SchoolId                   INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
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
    LetterheadShowMotto        INTEGER NOT NULL DEFAULT 1,
    LetterheadShowContacts     INTEGER NOT NULL DEFAULT 1,
    LetterheadShowRegistration INTEGER NOT NULL DEFAULT 1,
    LetterheadShowDelegations  INTEGER NOT NULL DEFAULT 1,
    EmblemImage                TEXT,
    CreatedAt                  TEXT    NOT NULL,
    UpdatedAt                  TEXT    NOT NULL,
    DeletedAt                  TEXT,
    RowVersion                 INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_schoolreportprofiles_SchoolId ON schoolreportprofiles(SchoolId);

CREATE TABLE IF NOT EXISTS schoolsignatories (
    Id          INTEGER NOT NULL PRIMARY KEY,
    SchoolId    INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    Kind        TEXT    NOT NULL DEFAULT 'Signature',
    Name        TEXT    NOT NULL,
    TitleEn     TEXT,
    TitleFr     TEXT,
    IsDefault   INTEGER NOT NULL DEFAULT 0,
    SortOrder   INTEGER NOT NULL DEFAULT 0,
    ImageCipher TEXT,
    ImageIv     TEXT,
    ImageTag    TEXT,
    ImageSalt   TEXT,
    ImageSha256 TEXT,
    ImageWidth  INTEGER NOT NULL DEFAULT 0,
    ImageHeight INTEGER NOT NULL DEFAULT 0,
    ImageBytes  INTEGER NOT NULL DEFAULT 0,
    CreatedAt   TEXT    NOT NULL,
    UpdatedAt   TEXT    NOT NULL,
    DeletedAt   TEXT,
    RowVersion  INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_schoolsignatories_SchoolId ON schoolsignatories(SchoolId);

CREATE TABLE IF NOT EXISTS schoolsigningkeys (
    Id        INTEGER NOT NULL PRIMARY KEY,
    SchoolId  INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    KeyId     INTEGER NOT NULL,
    Secret    TEXT    NOT NULL,
    CreatedAt TEXT    NOT NULL,
    RetiredAt TEXT
);
CREATE INDEX IF NOT EXISTS IX_schoolsigningkeys_School ON schoolsigningkeys(SchoolId, KeyId);

CREATE TABLE IF NOT EXISTS documentissues (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    Kind           INTEGER NOT NULL,
    SubjectId      INTEGER NOT NULL,
    PeriodId       INTEGER NOT NULL DEFAULT 0,
    AcademicYearId INTEGER,
    Code           TEXT    NOT NULL,
    IssuedAt       TEXT    NOT NULL,
    IssuedBy       INTEGER,
    Headline       INTEGER NOT NULL DEFAULT 0,
    Snapshot       TEXT,
    SupersededAt   TEXT,
    RevokedAt      TEXT,
    RevokedBy      INTEGER,
    ScanCount      INTEGER NOT NULL DEFAULT 0,
    LastScannedAt  TEXT,
    UNIQUE(SchoolId, Code)
);
CREATE INDEX IF NOT EXISTS IX_documentissues_Subject ON documentissues(SchoolId, Kind, SubjectId, PeriodId);

-- =========================================================
-- Settings and preferences
-- =========================================================

CREATE TABLE IF NOT EXISTS userpreferences (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    UserId          INTEGER NOT NULL REFERENCES users(Id) ON DELETE CASCADE,
    PreferenceKey   TEXT    NOT NULL,
    PreferenceValue TEXT,
    UpdatedAt       TEXT,
    UNIQUE(SchoolId, UserId, PreferenceKey)
);
CREATE INDEX IF NOT EXISTS IX_userpreferences_SchoolId ON userpreferences(SchoolId);

CREATE TABLE IF NOT EXISTS schoolsettings (
    Id           INTEGER NOT NULL PRIMARY KEY,
    SchoolId     INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    SettingKey   TEXT    NOT NULL,
    SettingValue TEXT,
    UpdatedAt    TEXT,
    UpdatedBy    INTEGER,
    UNIQUE(SchoolId, SettingKey)
);
CREATE INDEX IF NOT EXISTS IX_schoolsettings_SchoolId ON schoolsettings(SchoolId);

CREATE TABLE IF NOT EXISTS userwhatsapp (
    Id        INTEGER NOT NULL PRIMARY KEY,
    SchoolId  INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    UserId    INTEGER NOT NULL REFERENCES users(Id) ON DELETE CASCADE,
    Number    TEXT    NOT NULL,
    UpdatedAt TEXT,
    UpdatedBy INTEGER,
    UNIQUE(SchoolId, UserId)
);

-- =========================================================
-- Timetabling
-- =========================================================

CREATE TABLE IF NOT EXISTS schoolschedulesettings (
    Id                   INTEGER NOT NULL PRIMARY KEY,
    SchoolId             INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    WorkdaysMask         INTEGER NOT NULL DEFAULT 31,
    FirstDayOfWeek       INTEGER NOT NULL DEFAULT 1,
    DefaultPeriodMinutes INTEGER NOT NULL DEFAULT 60,
    CreatedAt            TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt            TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt            TEXT,
    RowVersion           INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_schoolschedulesettings_SchoolId ON schoolschedulesettings(SchoolId);

CREATE TABLE IF NOT EXISTS timetabletypes (
    Id          INTEGER NOT NULL PRIMARY KEY,
    SchoolId    INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    Name        TEXT    NOT NULL,
    Description TEXT,
    IsSystem    INTEGER NOT NULL DEFAULT 0,
    CreatedAt   TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt   TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt   TEXT,
    RowVersion  INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_timetabletypes_SchoolId ON timetabletypes(SchoolId);

CREATE TABLE IF NOT EXISTS timeslots (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    Name            TEXT    NOT NULL,
    StartTime       TEXT    NOT NULL,
    EndTime         TEXT    NOT NULL,
    SlotOrder       INTEGER NOT NULL DEFAULT 0,
    IsBreak         INTEGER NOT NULL DEFAULT 0,
    AppliesToTypeId INTEGER REFERENCES timetabletypes(Id) ON DELETE SET NULL,
    CreatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt       TEXT,
    RowVersion      INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_timeslots_SchoolId ON timeslots(SchoolId);

CREATE TABLE IF NOT EXISTS timeslotdays (
    Id         INTEGER NOT NULL PRIMARY KEY,
    SchoolId   INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    TimeSlotId INTEGER NOT NULL REFERENCES timeslots(Id) ON DELETE CASCADE,
    DayOfWeek  INTEGER NOT NULL,
    IsEnabled  INTEGER NOT NULL DEFAULT 1,
    UNIQUE(TimeSlotId, DayOfWeek)
);
CREATE INDEX IF NOT EXISTS IX_timeslotdays_SchoolId ON timeslotdays(SchoolId);

CREATE TABLE IF NOT EXISTS rooms (
    Id         INTEGER NOT NULL PRIMARY KEY,
    SchoolId   INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    Name       TEXT    NOT NULL,
    Capacity   INTEGER,
    RoomType   TEXT,
    IsActive   INTEGER NOT NULL DEFAULT 1,
    CreatedAt  TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt  TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt  TEXT,
    RowVersion INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_rooms_SchoolId ON rooms(SchoolId);

CREATE TABLE IF NOT EXISTS teachinggroups (
    Id             INTEGER NOT NULL PRIMARY KEY,
    SchoolId       INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    AcademicYearId INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    SessionId      INTEGER REFERENCES sessions(Id) ON DELETE SET NULL,
    Name           TEXT    NOT NULL,
    Code           TEXT,
    GroupType      TEXT,
    WeeklyLoad     INTEGER,
    BlockPattern   TEXT,
    SubjectId      INTEGER,
    IsActive       INTEGER NOT NULL DEFAULT 1,
    CreatedAt      TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt      TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt      TEXT,
    RowVersion     INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_teachinggroups_SchoolId ON teachinggroups(SchoolId, AcademicYearId);

CREATE TABLE IF NOT EXISTS teachinggroupmembers (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    TeachingGroupId INTEGER NOT NULL REFERENCES teachinggroups(Id) ON DELETE CASCADE,
    ClassId         INTEGER NOT NULL REFERENCES classes(Id) ON DELETE CASCADE,
    StudentCount    INTEGER,
    CreatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt       TEXT,
    RowVersion      INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_teachinggroupmembers_SchoolId ON teachinggroupmembers(SchoolId);
CREATE INDEX IF NOT EXISTS IX_teachinggroupmembers_Group ON teachinggroupmembers(TeachingGroupId);

CREATE TABLE IF NOT EXISTS teachinggroupteachers (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id)         ON DELETE CASCADE,
    TeachingGroupId INTEGER NOT NULL REFERENCES teachinggroups(Id)  ON DELETE CASCADE,
    TeacherId       INTEGER NOT NULL REFERENCES employees(Id)       ON DELETE CASCADE,
    SortOrder       INTEGER NOT NULL DEFAULT 0,
    CreatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt       TEXT,
    RowVersion      INTEGER NOT NULL DEFAULT 1,
    IsAutoAssigned  INTEGER NOT NULL DEFAULT 0,
    IsMainTeacher   INTEGER NOT NULL DEFAULT 0,
    UNIQUE(TeachingGroupId, TeacherId)
);
CREATE INDEX IF NOT EXISTS IX_teachinggroupteachers_SchoolId ON teachinggroupteachers(SchoolId);
CREATE INDEX IF NOT EXISTS IX_teachinggroupteachers_TeacherId ON teachinggroupteachers(TeacherId);

CREATE TABLE IF NOT EXISTS teacheravailability (
    Id          INTEGER NOT NULL PRIMARY KEY,
    SchoolId    INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    TeacherId   INTEGER NOT NULL REFERENCES employees(Id) ON DELETE CASCADE,
    DayOfWeek   INTEGER NOT NULL,
    TimeSlotId  INTEGER REFERENCES timeslots(Id) ON DELETE CASCADE,
    IsAvailable INTEGER NOT NULL DEFAULT 1,
    Reason      TEXT,
    CreatedAt   TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt   TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt   TEXT,
    RowVersion  INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_teacheravailability_Teacher ON teacheravailability(SchoolId, TeacherId);

CREATE TABLE IF NOT EXISTS timetables (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    AcademicYearId  INTEGER NOT NULL REFERENCES academicyears(Id) ON DELETE CASCADE,
    SessionId       INTEGER REFERENCES sessions(Id) ON DELETE SET NULL,
    TimetableTypeId INTEGER REFERENCES timetabletypes(Id) ON DELETE SET NULL,
    ClassId         INTEGER,
    Name            TEXT    NOT NULL,
    IsPublished     INTEGER NOT NULL DEFAULT 0,
    IsLocked        INTEGER NOT NULL DEFAULT 0,
    GeneratedByAI   INTEGER NOT NULL DEFAULT 0,
    CreatedBy       INTEGER,
    CreatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt       TEXT,
    RowVersion      INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_timetables_SchoolId ON timetables(SchoolId, AcademicYearId);
CREATE INDEX IF NOT EXISTS IX_timetables_Class ON timetables(SchoolId, ClassId);

CREATE TABLE IF NOT EXISTS timetableentries (
    Id              INTEGER NOT NULL PRIMARY KEY,
    SchoolId        INTEGER NOT NULL REFERENCES schools(Id) ON DELETE CASCADE,
    TimetableId     INTEGER NOT NULL REFERENCES timetables(Id) ON DELETE CASCADE,
    DayOfWeek       INTEGER NOT NULL,
    TimeSlotId      INTEGER NOT NULL REFERENCES timeslots(Id) ON DELETE CASCADE,
    TeachingGroupId INTEGER REFERENCES teachinggroups(Id) ON DELETE CASCADE,
    TeacherId       INTEGER REFERENCES employees(Id) ON DELETE SET NULL,
    RoomId          INTEGER REFERENCES rooms(Id) ON DELETE SET NULL,
    Notes           TEXT,
    IsLocked        INTEGER NOT NULL DEFAULT 0,
    EntryType       TEXT,
    Origin          TEXT    NOT NULL DEFAULT 'Manual',
    Color           TEXT,
    JointKey        INTEGER,
    CreatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    UpdatedAt       TEXT    NOT NULL DEFAULT (datetime('now')),
    DeletedAt       TEXT,
    RowVersion      INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_timetableentries_Timetable ON timetableentries(SchoolId, TimetableId);
CREATE INDEX IF NOT EXISTS IX_timetableentries_Joint ON timetableentries(SchoolId, JointKey);
CREATE INDEX IF NOT EXISTS IX_timetableentries_Origin ON timetableentries(SchoolId, Origin);

-- =========================================================
-- Sync and id allocation
-- =========================================================

CREATE TABLE IF NOT EXISTS synchronizationlogs (
    Id            INTEGER NOT NULL PRIMARY KEY,
    SchoolId      INTEGER NOT NULL,
    EntityId      INTEGER NOT NULL,
    EntityName    TEXT    NOT NULL,
    OperationType TEXT    NOT NULL,
    PayloadSQL    TEXT,
    RetryCount    INTEGER NOT NULL DEFAULT 0,
    LastAttemptAt TEXT,
    CreatedAt     TEXT    NOT NULL,
    UpdatedAt     TEXT,
    SyncedAt      TEXT,
    Status        TEXT    NOT NULL DEFAULT 'Pending',
    ErrorMessage  TEXT,
    NextAttemptAt TEXT
);
CREATE INDEX IF NOT EXISTS IX_synchronizationlogs_Pending ON synchronizationlogs(SchoolId, Status, CreatedAt, NextAttemptAt);
CREATE INDEX IF NOT EXISTS IX_synchronizationlogs_Synced ON synchronizationlogs(Status, SyncedAt);

CREATE TABLE IF NOT EXISTS syncstate (
    DeviceId     TEXT    NOT NULL,
    SchoolId     INTEGER NOT NULL,
    LastPullSeq  INTEGER NOT NULL DEFAULT 0,
    LastPullAt   TEXT    NOT NULL DEFAULT '2000-01-01T00:00:00.0000000Z',
    LastPullId   INTEGER NOT NULL DEFAULT 0,
    LastPhotoSeq INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (DeviceId, SchoolId)
);

CREATE TABLE IF NOT EXISTS syncrowstate (
    SchoolId     INTEGER NOT NULL,
    EntityName   TEXT    NOT NULL,
    EntityId     INTEGER NOT NULL,
    LastChangeAt TEXT    NOT NULL,
    LastLogId    INTEGER NOT NULL,
    IsDeleted    INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (SchoolId, EntityName, EntityId)
);

CREATE TABLE IF NOT EXISTS syncquarantine (
    LogId         INTEGER NOT NULL PRIMARY KEY,
    SchoolId      INTEGER NOT NULL,
    EntityId      INTEGER NOT NULL,
    EntityName    TEXT    NOT NULL,
    OperationType TEXT    NOT NULL,
    PayloadSQL    TEXT    NOT NULL,
    ServerSeq     INTEGER NOT NULL DEFAULT 0,
    CreatedAt     TEXT    NOT NULL,
    Attempts      INTEGER NOT NULL DEFAULT 1,
    FirstSeenAt   TEXT    NOT NULL,
    LastAttemptAt TEXT    NOT NULL,
    NextAttemptAt TEXT    NOT NULL,
    Error         TEXT
);
CREATE INDEX IF NOT EXISTS IX_syncquarantine_due ON syncquarantine(SchoolId, NextAttemptAt);

CREATE TABLE IF NOT EXISTS syncbootstrap (
    SchoolId     INTEGER NOT NULL PRIMARY KEY,
    Status       TEXT    NOT NULL,
    WatermarkSeq INTEGER NOT NULL DEFAULT 0,
    TotalRows    INTEGER NOT NULL DEFAULT 0,
    CopiedRows   INTEGER NOT NULL DEFAULT 0,
    LastTable    TEXT,
    LastId       INTEGER NOT NULL DEFAULT 0,
    StartedAt    TEXT    NOT NULL,
    CompletedAt  TEXT,
    Error        TEXT
);

CREATE TABLE IF NOT EXISTS idsequence (
    SchoolId  INTEGER NOT NULL,
    Ordinal   INTEGER NOT NULL,
    TableName TEXT    NOT NULL,
    NextValue INTEGER NOT NULL,
    PRIMARY KEY (SchoolId, Ordinal, TableName)
);

CREATE TABLE IF NOT EXISTS photoassets (
    SchoolId  INTEGER NOT NULL,
    Category  TEXT    NOT NULL,
    FileName  TEXT    NOT NULL,
    Sha256    TEXT    NOT NULL DEFAULT '',
    ByteSize  INTEGER NOT NULL DEFAULT 0,
    IsDeleted INTEGER NOT NULL DEFAULT 0,
    ChangedAt TEXT    NOT NULL,
    Seq       INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (SchoolId, Category, FileName)
);
