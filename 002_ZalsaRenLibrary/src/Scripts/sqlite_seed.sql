-- The rows a new install starts with: roles, permissions and their grants, the navigation
-- modules and submodules with the permissions that open them, and the academic years a licence
-- can name. No school, no user and no licence row: first-run activation is the only way to a
-- school. Ids are fixed because the migrations and the Ensure steps in DatabaseHelper refer to
-- them by number; the Ensure steps add their own rows after this script on every start.

-- =========================================================
-- Roles
-- =========================================================

INSERT INTO roles (Id, RoleName, Description, IsSystemRole, IsActive) VALUES
  (1, 'Super Administrator',  'Every permission, across the whole installation',              1, 1),
  (2, 'School Administrator', 'Runs one school: people, structure, finance and settings',      1, 1),
  (3, 'Teacher',              'Enrols classes, records marks and reads timetables',             1, 1),
  (4, 'Accountant',           'Fees, services, payments, accounts and finance reports',         1, 1),
  (5, 'Registrar',            'Students, classes, subjects and registrations',                  1, 1),
  (6, 'Data Entry Clerk',     'Types in students and marks',                                     1, 1),
  (7, 'New User',             'A new account waiting for the school to give it a role',         1, 1),
  (8, 'Head of Department',   'Reads and approves the marks of a department',                   1, 1),
  (9, 'Principal',            'Academic oversight: marks, approvals, reports and timetables',   1, 1);

-- =========================================================
-- Permissions. Ids named by the migrations and the Ensure steps keep their numbers.
-- =========================================================

INSERT INTO permissions (Id, PermissionCode, PermissionName, ModuleName, Description) VALUES
  (1,  'MANAGE_STUDENTS',             'Manage Students',               'Registration',     'Add, edit and remove students'),
  (2,  'VIEW_STUDENTS',               'View Students',                 'Registration',     'Open the student lists without changing them'),
  (3,  'MANAGE_CLASSES',              'Manage Classes',                'Registration',     'Add, edit and remove departments, options and classes'),
  (4,  'VIEW_CLASSES',                'View Classes',                  'Registration',     'Open the class lists without changing them'),
  (5,  'MANAGE_SUBJECTS',             'Manage Subjects',               'Registration',     'Add, edit and remove subjects and their registrations'),
  (6,  'VIEW_SUBJECTS',               'View Subjects',                 'Registration',     'Open the subject lists without changing them'),
  (7,  'MANAGE_EMPLOYEES',            'Manage Employees',              'Registration',     'Add, edit and remove employees'),
  (8,  'VIEW_EMPLOYEES',              'View Employees',                'Registration',     'Open the employee lists without changing them'),
  (9,  'MANAGE_REGISTRATIONS',        'Manage Registrations',          'Registration',     'Register students into classes for a year'),
  (10, 'VIEW_REGISTRATIONS',          'View Registrations',            'Registration',     'Open the registrations without changing them'),
  (14, 'MANAGE_FEE_COLLECTION',       'Manage Fee Collection',         'Finance',          'Record and manage fee collections'),
  (15, 'VIEW_FEE_COLLECTION',         'View Fee Collection',           'Finance',          'View fee collection records'),
  (16, 'MANAGE_CASH_PAYMENTS',        'Manage Cash Payments',          'Finance',          'Record and manage payments made by the school'),
  (17, 'VIEW_CASH_PAYMENTS',          'View Cash Payments',            'Finance',          'View payments made by the school'),
  (18, 'MANAGE_ACCOUNTS',             'Manage Accounts',               'Finance',          'Add, edit and remove the chart of accounts'),
  (19, 'VIEW_ACCOUNTS',               'View Accounts',                 'Finance',          'View the chart of accounts'),
  (20, 'VIEW_FINANCE',                'View Finance',                  'Finance',          'See the fee and service finance screens'),
  (21, 'VIEW_FINANCE_REPORTS',        'View Finance Reports',          'Finance Reports',  'Open the finance analysis, statements and fee control'),
  (30, 'MANAGE_COURSE_ENROLLMENT',    'Manage Course Enrollment',      'Academics',        'Enrol students into subjects and exams'),
  (31, 'VIEW_COURSE_ENROLLMENT',      'View Course Enrollment',        'Academics',        'Open course enrollment without changing it'),
  (33, 'MANAGE_MARKS',                'Manage Marks',                  'Academics',        'Record marks'),
  (34, 'VIEW_MARKS',                  'View Marks',                    'Academics',        'Open the marks without changing them'),
  (35, 'MANAGE_DISCIPLINE',           'Manage Discipline',             'Academics',        'Record discipline'),
  (36, 'VIEW_DISCIPLINE',             'View Discipline',               'Academics',        'Open discipline records without changing them'),
  (40, 'VIEW_ACADEMIC_REPORTS',       'View Academic Reports',         'AcademicReport',   'Open results, report cards, timetables and transcripts'),
  (50, 'MANAGE_USERS',                'Manage Users',                  'Management',       'Create accounts and assign their roles'),
  (53, 'MANAGE_ROLES',                'Manage Roles',                  'Management',       'Create and edit roles'),
  (54, 'MANAGE_ROLES_PERMISSIONS',    'Manage Role Permissions',       'Management',       'Grant and revoke the permissions a role holds'),
  (55, 'MANAGE_SCHOOL_SETTINGS',      'Manage School Settings',        'Management',       'Change the school settings, grade remarks and promotion rules'),
  (56, 'VIEW_PERSONNEL_REPORT',       'View Personnel Report',         'Finance Reports',  'Open the personnel and payroll reports'),
  (66, 'MANAGE_EXAMS',                'Manage Exams per Class',        'Registration',     'Register and configure exams for a class'),
  (67, 'MANAGE_FEES',                 'Manage Fees per Class',         'Finance',          'Register and configure fees for a class'),
  (68, 'MANAGE_SERVICE_COLLECTION',   'Manage Service Collection',     'Finance',          'Record and manage service fee collections'),
  (69, 'VIEW_SERVICE_COLLECTION',     'View Service Collection',       'Finance',          'View service collection records'),
  (70, 'VIEW_TIMETABLE',              'View Timetable',                'Academics',        'Open the timetables'),
  (71, 'MANAGE_TIMETABLE',            'Manage Timetable',              'Academics',        'Create and edit timetables'),
  (72, 'GENERATE_TIMETABLE',          'Generate Timetable',            'Academics',        'Let the scheduler fill a timetable'),
  (73, 'PUBLISH_TIMETABLE',           'Publish Timetable',             'Academics',        'Publish a timetable to the school'),
  (74, 'MANAGE_ROOMS',                'Manage Rooms',                  'Academics',        'Add, edit and remove rooms'),
  (75, 'MANAGE_TIMESLOTS',            'Manage Time Slots',             'Academics',        'Set the periods of the school day'),
  (76, 'MANAGE_TEACHING_GROUPS',      'Manage Teaching Groups',        'Academics',        'Set teaching groups and the teachers of each subject'),
  (77, 'MANAGE_TEACHER_AVAILABILITY', 'Manage Teacher Availability',   'Academics',        'Set when each teacher can teach'),
  (79, 'MANAGE_CLASS_SERVICES',       'Manage Services per Class',     'Finance',          'Register and configure services for a class'),
  (80, 'APPROVE_MARKS',               'Approve Marks',                 'Academics',        'Approve marks entered by teachers so report cards can use them'),
  (81, 'MANAGE_ALL_ACADEMICS',        'Act on Any Class and Subject',  'Academics',        'Record marks and enrol students for any class and subject, not only assigned ones'),
  (82, 'MANAGE_POSTS',                'Manage Posts',                  'Management',       'Write, publish and archive posts for the school'),
  (83, 'VIEW_POSTS',                  'View Posts',                    'Management',       'Open the posts list without being able to change it'),
  (84, 'MANAGE_OTHER_INCOME',         'Manage Other Income',           'Finance',          'Record income that is not school fees, such as grants and sales'),
  (85, 'VIEW_OTHER_INCOME',           'View Other Income',             'Finance',          'View other income records without being able to change them'),
  (86, 'MANAGE_REPORT_BRANDING',      'Manage Report Branding',        'Management',       'Set the school colours, letterhead details, signatures and stamp used on reports'),
  (87, 'MANAGE_PAYROLL',              'Manage Payroll',                'Management',       'Create payroll periods, set pay grades and components, and generate payroll runs'),
  (88, 'VIEW_PAYROLL',                'View Payroll',                  'Management',       'View payroll periods, entries and payslips without being able to change them'),
  (89, 'APPROVE_PAYROLL',             'Approve Payroll',               'Management',       'Approve or reject payroll entries and settle a payroll period'),
  (95, 'MANAGE_MARK_DEADLINES',       'Set Mark Entry Deadlines',      'Academics',        'Set and move the date after which teachers can no longer enter marks for an exam');

-- =========================================================
-- Grants. Super Administrator (1) and School Administrator (2) hold every permission, at
-- 100+Id and 200+Id, the numbering the migrations follow for them. The other roles keep their
-- own range (3xx, 4xx, ...), below the rows the Ensure steps and migrations add.
-- =========================================================

INSERT INTO rolepermissions (Id, RoleId, PermissionId) SELECT 100 + Id, 1, Id FROM permissions;
INSERT INTO rolepermissions (Id, RoleId, PermissionId) SELECT 200 + Id, 2, Id FROM permissions;

-- Teacher (3)
INSERT INTO rolepermissions (Id, RoleId, PermissionId) VALUES
  (301, 3, 2), (302, 3, 4), (303, 3, 6), (304, 3, 30), (305, 3, 31), (306, 3, 33),
  (307, 3, 34), (308, 3, 36), (309, 3, 40), (310, 3, 70), (311, 3, 83);

-- Accountant (4)
INSERT INTO rolepermissions (Id, RoleId, PermissionId) VALUES
  (401, 4, 2), (402, 4, 4), (403, 4, 14), (404, 4, 15), (405, 4, 16), (406, 4, 17),
  (407, 4, 18), (408, 4, 19), (409, 4, 20), (410, 4, 21), (411, 4, 84), (412, 4, 85),
  (413, 4, 83), (422, 4, 79);

-- Registrar (5)
INSERT INTO rolepermissions (Id, RoleId, PermissionId) VALUES
  (501, 5, 1), (502, 5, 2), (503, 5, 3), (504, 5, 4), (505, 5, 5), (506, 5, 6),
  (507, 5, 8), (508, 5, 9), (509, 5, 10), (510, 5, 83), (515, 5, 79);

-- Data Entry Clerk (6)
INSERT INTO rolepermissions (Id, RoleId, PermissionId) VALUES
  (601, 6, 1), (602, 6, 2), (603, 6, 4), (604, 6, 6), (605, 6, 15), (606, 6, 33), (607, 6, 34);

-- Head of Department (8)
INSERT INTO rolepermissions (Id, RoleId, PermissionId) VALUES
  (801, 8, 2), (802, 8, 4), (803, 8, 6), (804, 8, 8), (805, 8, 31), (806, 8, 34),
  (807, 8, 40), (808, 8, 70), (809, 8, 83), (823, 8, 33), (824, 8, 80);

-- Principal (9)
INSERT INTO rolepermissions (Id, RoleId, PermissionId) VALUES
  (901, 9, 1), (902, 9, 2), (903, 9, 4), (904, 9, 6), (905, 9, 8), (906, 9, 10),
  (908, 9, 30), (909, 9, 31), (911, 9, 33), (912, 9, 34), (913, 9, 35), (914, 9, 36),
  (918, 9, 40), (925, 9, 70), (926, 9, 71), (927, 9, 72), (928, 9, 73), (929, 9, 74),
  (930, 9, 75), (931, 9, 76), (932, 9, 77), (934, 9, 80), (935, 9, 81), (936, 9, 66),
  (937, 9, 82), (938, 9, 83), (941, 9, 86), (1941, 9, 95);

-- =========================================================
-- Navigation: modules in sidebar order, and the submodules each one opens as pages.
-- =========================================================

INSERT INTO modules (Id, ModuleCode, ModuleName, IconKind, SortOrder, IsActive) VALUES
  (1, 'HOME',             'Home',             'Home',        1, 1),
  (2, 'REGISTRATION',     'Registration',     'PersonAdd',   2, 1),
  (3, 'FINANCE',          'Finance',          'CurrencyUsd', 3, 1),
  (4, 'FINANCE_REPORTS',  'Finance Reports',  'BarChart',    4, 1),
  (5, 'ACADEMICS',        'Academics',        'BookOpen',    5, 1),
  (6, 'ACADEMIC_REPORTS', 'Academic Reports', 'FileChart',   6, 1),
  (7, 'MANAGEMENT',       'Management',       'Cog',         7, 1);

INSERT INTO submodules (Id, ModuleId, SubmoduleCode, SubmoduleName, PageName, IconKind, SortOrder, IsActive) VALUES
  (1,  2, 'REG_STUDENTS',          'Students',              'RegistrationStudents',      'AccountSchool',        1, 1),
  (2,  2, 'REG_CLASSES',           'Classes',               'RegistrationClasses',       'GoogleClassroom',      2, 1),
  (3,  2, 'REG_SUBJECTS',          'Subjects',              'RegistrationSubjects',      'BookOpenPageVariant',  3, 1),
  (4,  2, 'REG_EMPLOYEES',         'Employees',             'RegistrationEmployees',     'AccountTie',           4, 1),
  (5,  2, 'REG_REGISTRATIONS',     'Registrations',         'RegistrationRegistrations', 'ClipboardList',        5, 0),
  (39, 2, 'REG_EXAMS',             'Exams',                 'RegistrationExams',         'CalendarEdit',         6, 1),
  (6,  3, 'FIN_FEE_COLLECTION',    'Fee Collection',        'FinanceFeeCollection',      'CashMultiple',         1, 1),
  (26, 3, 'FIN_SVC_COLLECTION',    'Service Collection',    'FinanceServiceCollection',  'HandshakeOutline',     2, 1),
  (7,  3, 'FIN_CASH_PAYMENT',      'Cash Payment',          'FinanceCashPayment',        'CashRegister',         3, 1),
  (35, 3, 'FIN_OTHER_INCOME',      'Other Income',          'FinanceOtherIncome',        'CashMultiple',         4, 1),
  (8,  3, 'FIN_ACCOUNTS',          'Account Management',    'FinanceAccountManagement',  'Bank',                 5, 1),
  (9,  4, 'FRP_ANALYSIS',          'Analysis',              'FinanceReportAnalysis',     'ChartLineVariant',     1, 1),
  (10, 4, 'FRP_STATEMENTS',        'Statements',            'FinanceReportStatements',   'FileDocumentOutline',  2, 1),
  (11, 4, 'FRP_FEE_CONTROL',       'Fee Control',           'FinanceReportFeeControl',   'CheckboxMarkedCircleOutline', 3, 1),
  (12, 4, 'FRP_PERSONNEL',         'Personnel',             'FinanceReportPersonnel',    'AccountGroupOutline',  4, 1),
  (13, 4, 'FRP_OTHER',             'Other Reports',         'FinanceReportOther',        'FileChart',            5, 1),
  (14, 5, 'ACA_MARK_ENTRY',        'Mark Entry',            'AcademicsMarkEntry',        'Pencil',               1, 1),
  (15, 5, 'ACA_COURSE_ENROLLMENT', 'Course Enrollment',     'AcademicsCourseEnrollment', 'ClipboardAccountOutline', 2, 1),
  (16, 5, 'ACA_TIMETABLE',         'Timetable',             'AcademicsTimeTable',        'CalendarMonthOutline', 3, 1),
  (21, 5, 'ACA_DISCIPLINE',        'Discipline',            'AcademicsDiscipline',       'AlertCircleOutline',   4, 1),
  (22, 5, 'ACA_OTHER',             'Other',                 'AcademicsOther',            'DotsHorizontal',       5, 1),
  (36, 5, 'ACA_MARK_PROGRESS',     'Mark Progress',         'AcademicsMarkProgress',     'ChartTimelineVariant', 6, 1),
  (37, 5, 'ACA_SUBJECT_REQUESTS',  'Subject Registrations', 'AcademicsSubjectRequests',  'ClipboardCheck',       7, 1),
  (38, 5, 'ACA_MARK_DEADLINES',    'Mark Deadlines',        'AcademicsMarkDeadlines',    'CalendarClock',        8, 1),
  (23, 6, 'ACR_RESULTS',           'Results',               'AcademicReportResults',     'TrophyOutline',        1, 1),
  (24, 6, 'ACR_REPORT_CARDS',      'Report Cards',          'AcademicReportCards',       'CardAccountDetailsOutline', 2, 1),
  (25, 6, 'ACR_TIMETABLE',         'Timetable',             'AcademicReportTimeTable',   'TableLarge',           3, 1),
  (27, 6, 'ACR_TRANSCRIPTS',       'Transcripts',           'AcademicReportTranscripts', 'FileDocumentMultipleOutline', 4, 1),
  (18, 7, 'MGT_STUDENTS',          'Student Management',    'ManagementStudents',        'AccountSchool',        1, 1),
  (19, 7, 'MGT_EMPLOYEES',         'Employee Management',   'ManagementEmployees',       'AccountTie',           2, 1),
  (17, 7, 'MGT_USERS',             'User Management',       'ManagementUsers',           'Account',              3, 1),
  (34, 7, 'MGT_POSTS',             'Posts',                 'ManagementPosts',           'Newspaper',            4, 1),
  (20, 7, 'MGT_SETTINGS',          'Settings',              'ManagementSettings',        'CogOutline',           5, 1);

-- A submodule with no row here is open to anyone signed in; with rows, any one of them opens it.
INSERT INTO submodulepermissions (Id, SubmoduleId, PermissionId) VALUES
  (1,  1,  1),  (2,  1,  2),
  (3,  2,  3),  (4,  2,  4),
  (5,  3,  5),  (6,  3,  6),
  (7,  4,  7),  (8,  4,  8),
  (9,  5,  9),  (10, 5,  10),
  (11, 6,  14), (12, 6,  15),
  (13, 7,  16), (14, 7,  17),
  (15, 8,  18), (16, 8,  19),
  (17, 9,  21), (18, 10, 21), (19, 11, 21), (20, 13, 21),
  (21, 12, 56), (22, 12, 88),
  (23, 14, 33), (24, 14, 34),
  (25, 15, 30), (26, 15, 31),
  (27, 16, 70), (28, 16, 71),
  (29, 21, 35), (30, 21, 36),
  (31, 23, 40), (32, 24, 40), (33, 27, 40), (34, 25, 40), (35, 25, 70),
  (36, 18, 1),
  (37, 19, 7),
  (38, 17, 50), (39, 17, 54),
  (40, 20, 55), (41, 20, 86),
  (43, 26, 68), (44, 26, 69),
  (55, 34, 82), (56, 34, 83),
  (57, 35, 84), (58, 35, 85),
  (59, 36, 33), (60, 36, 34),
  (62, 38, 95),
  (63, 39, 66);

-- =========================================================
-- Academic years a licence can name, none current until activation makes one so.
-- =========================================================

INSERT INTO academicyears (Id, AcademicYear, YearStart, YearEnd, IsRegistered, IsCurrent) VALUES
  (1, '2024/2025', '2024-09-01 00:00:00', '2025-08-31 00:00:00', 0, 0),
  (2, '2025/2026', '2025-09-01 00:00:00', '2026-08-31 00:00:00', 0, 0),
  (3, '2026/2027', '2026-09-01 00:00:00', '2027-08-31 00:00:00', 0, 0),
  (4, '2027/2028', '2027-09-01 00:00:00', '2028-08-31 00:00:00', 0, 0),
  (5, '2028/2029', '2028-09-01 00:00:00', '2029-08-31 00:00:00', 0, 0),
  (6, '2029/2030', '2029-09-01 00:00:00', '2030-08-31 00:00:00', 0, 0);
