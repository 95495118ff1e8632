-- Stands in for the Central server's database: the seed the stand-in (Program.cs) loads into a fresh SQLite file at each start.
-- Declared types make the DataSet column types: INTEGER -> int, BIGINT -> long, BOOLEAN -> bool, DATETIME -> DateTime (UTC),
-- REAL -> double, BLOB -> byte[], GUID -> Guid, else string. Synced tables keep the column order of DbClasses.cs.

-- Users, groups and policies (users.ref is also the user's person ref in ContactManagement)
CREATE TABLE users (ref INTEGER PRIMARY KEY, username TEXT COLLATE NOCASE, password TEXT, first_name TEXT, surname TEXT,
  allow_desktop_access BOOLEAN, allow_mobile_access BOOLEAN, allow_mobile_billing BOOLEAN, time_zone_country_id INTEGER, time_zone_state_id INTEGER);
INSERT INTO users VALUES
  (1, 'demo', 'demo', 'Dana', 'Demo', 1, 1, 1, 1, 2),
  (2, 'noaccess', 'noaccess', 'Nora', 'Noaccess', 0, 0, 0, 1, 2),
  (3, 'sam', 'sam', 'Sam', 'Smith', 1, 1, 0, 1, 2);
CREATE TABLE user_group (ref INTEGER PRIMARY KEY, group_name TEXT, workflow_id TEXT, assignable BOOLEAN, special BOOLEAN);
INSERT INTO user_group VALUES (1, 'Field Technicians', 'Tasks', 1, 0), (2, 'Office', 'Tasks', 1, 0), (3, 'Everyone', 'Tasks', 0, 1);
CREATE TABLE group_member (group_ref INTEGER, person_ref INTEGER, active BOOLEAN);
INSERT INTO group_member VALUES (1, 1, 1), (1, 3, 1), (2, 3, 1), (3, 1, 1), (3, 2, 1), (3, 3, 1);
CREATE TABLE group_policy (group_ref INTEGER, workflow_id TEXT, code TEXT);
INSERT INTO group_policy VALUES
  (1, 'Tasks', 'MobileAllowSearch'), (1, 'Tasks', 'WLShowTotals'), (1, 'Tasks', 'WLShowPrices'), (1, 'Tasks', 'WLEditStartTime'),
  (1, 'Tasks', 'WLEditDuration'), (2, 'Tasks', 'BillingShowCostRate'), (3, 'GroupAdministration', 'ViewGroups'),
  (2, 'GroupAdministration', 'AllowModBeforeLockDate'), (3, 'ContactManagement', 'MobileAllowSearch'),
  (3, 'CompanyManagement', 'MobileView'), (1, 'AssetManagement', 'MobileView');

CREATE TABLE global_property (name TEXT PRIMARY KEY, value TEXT);
INSERT INTO global_property VALUES
  ('config.lastModifiedTicks', '638712864000000000'), ('android.currentUIVersion', '1.0.0'), ('ios.currentUIVersion', '1.0.0'),
  ('application.clientId', 'torretor-demo'), ('wfengine.resource', '/CentralWFAdminSite/FormReport.aspx'),
  ('mobile.newsLinkId', '1'), ('mobile.maxRelatedSearchResults', '50'), ('mobile.savedPasswordExpiryMins', '10080'),
  ('mobile.globalTimeZone', 'Etc/UTC'), ('mobile.enforceLocationAccess', 'false'), ('mobile.autoSelectFirstTransition', 'true'),
  ('mobile.autoSelectPrimaryAsset', 'true'), ('mobile.offClockTransitions', 'allow'), ('mobile.lockWorkLogWhenSigned', 'false'),
  ('mobile.signatureOf.showAssigned', 'true'), ('mobile.signatureOf.showRaisedBy', 'true'), ('mobile.signatureOf.otherLabel', 'Other'),
  ('Mobile.customWorklistQuery', 'AND tokens.currentPlace <> ''Closed'' '),
  ('Billing.gstRate', '10'), ('Billing.DefaultInventoryLocationId', '1'), ('inventory.markupField', 'sellprice'), ('inventory.useItemMarkup', 'false'),
  ('Tasks.billingMinuteIncrement', '15'), ('Tasks.DisplayOnBillWhenNotChargingClient', 'false'), ('Tasks.Billing.ChargeClientChecked', 'true'),
  ('Tasks.worklogForm.allowFutureStartDate', 'false'), ('Tasks.worklogForm.rootCauseRequiredOnlyOnClose', 'true'),
  ('Tasks.UpdateDurationWhenStartTimeIsChanged', 'true'), ('Tasks.mobile.checkWorklogPrivate', 'false'),
  ('Tasks.StatusChangeIgnoreGuards', 'false'), ('Tasks.TOS.Enabled', 'false');

-- Workflows: workflow (synced), their places (workflow_place_sort_order, synced), content tables, transitions
CREATE TABLE workflow (workflow_id TEXT PRIMARY KEY, display_name TEXT, version TEXT);
INSERT INTO workflow VALUES ('Tasks', 'Tasks', '3.2'), ('ContactManagement', 'Contacts', '1.4'), ('CompanyManagement', 'Companies', '1.3'),
  ('AssetManagement', 'Assets', '2.0'), ('GroupAdministration', 'Groups', '1.0'), ('TimeLogs', 'Time Logs', '1.1');
CREATE TABLE workflow_place_sort_order (sort_workflow TEXT, sort_place_id TEXT, sort_place_display_name TEXT, sort_order INTEGER,
  sort_workflow_display_name TEXT, hidden BOOLEAN, owner TEXT, colour INTEGER, is_initial_place INTEGER);
INSERT INTO workflow_place_sort_order VALUES
  ('Tasks', 'Assigned', 'Assigned', 1, 'Tasks', 0, 'Technician', 3381759, 1), ('Tasks', 'InProgress', 'In Progress', 2, 'Tasks', 0, 'Technician', 16753920, 0),
  ('Tasks', 'Closed', 'Closed', 3, 'Tasks', 0, 'Office', 8421504, 0), ('Tasks', 'Archived', 'Archived', 4, 'Tasks', 1, 'Office', 0, 0),
  ('ContactManagement', 'InUse', 'In Use', 1, 'Contacts', 0, 'Office', 0, 1), ('CompanyManagement', 'Active', 'Active', 1, 'Companies', 0, 'Office', 0, 1),
  ('AssetManagement', 'InService', 'In Service', 1, 'Assets', 0, 'Office', 0, 1), ('GroupAdministration', 'Active', 'Active', 1, 'Groups', 0, 'Office', 0, 1),
  ('TimeLogs', 'Recorded', 'Recorded', 1, 'Time Logs', 1, 'Office', 0, 1);
-- content tables of each workflow; key: the SQL giving a row's token id (token_id, or an expression for the survey tables)
CREATE TABLE wf_table (workflow_id TEXT, table_name TEXT, key TEXT DEFAULT 'token_id', sort INTEGER);
INSERT INTO wf_table (workflow_id, table_name, sort) VALUES
  ('Tasks', 'task', 1), ('Tasks', 'task_app_field', 2), ('Tasks', 'task_raised_by', 3), ('Tasks', 'task_work_log', 4), ('Tasks', 'task_billing', 5),
  ('Tasks', 'task_sub_task', 6), ('Tasks', 'task_related_asset', 7), ('Tasks', 'task_site', 10), ('ContactManagement', 'person', 1), ('ContactManagement', 'person_billing_cost_rate', 2),
  ('CompanyManagement', 'company', 1), ('AssetManagement', 'asset', 1), ('TimeLogs', 'time_log', 1);
INSERT INTO wf_table VALUES
  ('Tasks', 'survey_response_detail', '(SELECT t.tokenId FROM tokens t WHERE t.workflow = survey_response_detail.workflow AND t.ref = survey_response_detail.item_ref)', 8),
  ('Tasks', 'survey_response', '(SELECT t.tokenId FROM survey_response_detail d JOIN tokens t ON t.workflow = d.workflow AND t.ref = d.item_ref WHERE d.id = survey_response.survey_response_detail_id)', 9),
  ('AssetManagement', 'survey_response_detail', '(SELECT t.tokenId FROM tokens t WHERE t.workflow = survey_response_detail.workflow AND t.ref = survey_response_detail.item_ref)', 2),
  ('AssetManagement', 'survey_response', '(SELECT t.tokenId FROM survey_response_detail d JOIN tokens t ON t.workflow = d.workflow AND t.ref = d.item_ref WHERE d.id = survey_response.survey_response_detail_id)', 3);
-- from_place: a place, '*' for any, NULL for a transition that creates a token (AddToken); to_place NULL: the token stays
CREATE TABLE transitions (workflow_id TEXT, id TEXT, display_name TEXT, from_place TEXT, to_place TEXT, transition_type INTEGER, sort INTEGER);
INSERT INTO transitions VALUES
  ('Tasks', 'StartWork', 'Start Work', 'Assigned', 'InProgress', 0, 1), ('Tasks', 'WorkLog', 'Add Work Log', '*', NULL, 0, 2),
  ('Tasks', 'Complete', 'Complete', 'InProgress', 'Closed', 0, 3), ('Tasks', 'Reopen', 'Reopen', 'Closed', 'Assigned', 0, 4),
  ('Tasks', 'CreateTaskMobile', 'Create Task', NULL, 'Assigned', 0, 5),
  ('TimeLogs', 'CreateTimeLogMobile', 'Create Time Log', NULL, 'Recorded', 0, 1), ('TimeLogs', 'UpdateViaMobile', 'Update', '*', NULL, 0, 2),
  ('AssetManagement', 'UpdateViaMobile', 'Update', '*', NULL, 0, 1), ('ContactManagement', 'UpdateViaMobile', 'Update', '*', NULL, 0, 1);
CREATE TABLE transition_property (workflow_id TEXT, transition_id TEXT, name TEXT, value TEXT);
INSERT INTO transition_property VALUES
  ('Tasks', 'StartWork', 'allow_mobile_ui', 'true'), ('Tasks', 'StartWork', 'transition_type', 'normal'),
  ('Tasks', 'StartWork', 'transition_is_visible_in_work_log_status_change', 'true'),
  ('Tasks', 'WorkLog', 'allow_mobile_ui', 'true'), ('Tasks', 'WorkLog', 'mobile_form', 'worklog'), ('Tasks', 'WorkLog', 'transition_type', 'normal'),
  ('Tasks', 'WorkLog', 'status_change_visible_in_work_log', 'true'), ('Tasks', 'WorkLog', 'transition_is_visible_in_work_log_status_change', 'true'),
  ('Tasks', 'Complete', 'allow_mobile_ui', 'true'), ('Tasks', 'Complete', 'mobile_form', 'worklog'), ('Tasks', 'Complete', 'transition_type', 'close'),
  ('Tasks', 'Complete', 'transition_is_visible_in_work_log_status_change', 'true'),
  ('Tasks', 'Reopen', 'allow_desktop_ui', 'true'), ('Tasks', 'Reopen', 'allow_mobile_ui', 'false'), ('Tasks', 'Reopen', 'transition_type', 'reopen'),
  ('TimeLogs', 'UpdateViaMobile', 'allow_mobile_ui', 'false'), ('AssetManagement', 'UpdateViaMobile', 'allow_mobile_ui', 'false');
CREATE TABLE transition_log (id INTEGER PRIMARY KEY, tokenId INTEGER, wfUser INTEGER, wfUser_name TEXT, workflow TEXT, workflowDN TEXT,
  transition TEXT, transitionDN TEXT, status TEXT, transitionTime DATETIME, previousOwner INTEGER, currentOwner INTEGER, previousPlace TEXT,
  currentPlace TEXT, previousWfVersion TEXT, currentWfVersion TEXT, additionalInfo TEXT, isAutoTransition BOOLEAN, itemId BIGINT, timeTrackId BIGINT);
INSERT INTO transition_log VALUES
  (1, 101, 1, 'Dana Demo', 'Tasks', 'Tasks', 'CreateTaskMobile', 'Create Task', 'ok', '2025-01-06 08:00:00', 0, 1, NULL, 'Assigned', '3.2', '3.2', '', 0, 0, 0),
  (2, 102, 1, 'Dana Demo', 'Tasks', 'Tasks', 'CreateTaskMobile', 'Create Task', 'ok', '2025-01-07 08:00:00', 0, 1, NULL, 'Assigned', '3.2', '3.2', '', 0, 0, 0),
  (3, 102, 1, 'Dana Demo', 'Tasks', 'Tasks', 'StartWork', 'Start Work', 'ok', '2025-01-08 09:00:00', 1, 1, 'Assigned', 'InProgress', '3.2', '3.2', '', 0, 0, 0);

-- Tokens: tokenId, ref, workflow, currentPlace, owner (a user ref), displayName, lastModified, createdDate, lastUser, ownerType (0 group, 1 person)
CREATE TABLE tokens (tokenId INTEGER PRIMARY KEY, ref INTEGER, workflow TEXT, currentPlace TEXT, owner INTEGER, displayName TEXT,
  lastModified DATETIME, createdDate DATETIME, lastUser INTEGER, ownerType INTEGER);
INSERT INTO tokens VALUES
  (101, 1001, 'Tasks', 'Assigned', 1, 'Replace air filter', '2025-01-06 08:00:00', '2025-01-06 08:00:00', 1, 1),
  (102, 1002, 'Tasks', 'InProgress', 1, 'Inspect fire extinguishers', '2025-01-08 09:00:00', '2025-01-07 08:00:00', 1, 1),
  (103, 1003, 'Tasks', 'Assigned', 3, 'Quarterly maintenance visit', '2025-01-09 10:00:00', '2025-01-09 10:00:00', 3, 1),
  (104, 1004, 'Tasks', 'Closed', 1, 'Fix leaking tap', '2025-01-03 15:00:00', '2025-01-02 11:00:00', 1, 1),
  (201, 1, 'ContactManagement', 'InUse', 1, 'Dana Demo', '2024-12-01 09:00:00', '2024-12-01 09:00:00', 1, 1),
  (202, 2, 'ContactManagement', 'InUse', 1, 'Nora Noaccess', '2024-12-01 09:00:00', '2024-12-01 09:00:00', 1, 1),
  (203, 3, 'ContactManagement', 'InUse', 1, 'Sam Smith', '2024-12-01 09:00:00', '2024-12-01 09:00:00', 1, 1),
  (204, 4, 'ContactManagement', 'InUse', 1, 'Carol Customer', '2024-12-02 09:00:00', '2024-12-02 09:00:00', 1, 1),
  (301, 1, 'CompanyManagement', 'Active', 1, 'Acme Facilities', '2024-12-01 09:00:00', '2024-12-01 09:00:00', 1, 1),
  (302, 2, 'CompanyManagement', 'Active', 1, 'Best Supplies', '2024-12-01 09:00:00', '2024-12-01 09:00:00', 1, 1),
  (401, 1, 'AssetManagement', 'InService', 1, 'Air handler AHU-1', '2024-12-05 09:00:00', '2024-12-05 09:00:00', 1, 1),
  (402, 2, 'AssetManagement', 'InService', 1, 'Fire extinguisher FE-7', '2024-12-05 09:00:00', '2024-12-05 09:00:00', 1, 1);

-- Content tables
CREATE TABLE task (token_id INTEGER, ref INTEGER, workflow_id TEXT, description TEXT, details TEXT, priority TEXT, perform_date DATETIME,
  due_date DATETIME, assigned_user_ref INTEGER, assigned_group_ref INTEGER, responded INTEGER, bill_to_type TEXT, bill_to INTEGER,
  invoice_type TEXT, billing_tax_inclusive BOOLEAN, rootcause_category_id INTEGER, action_required_category_id INTEGER, action_required_comment TEXT);
INSERT INTO task VALUES
  (101, 1001, 'Tasks', 'Replace air filter', 'Replace the filter of AHU-1 on level 2.', 'Normal', '2025-01-10 09:00:00', '2025-01-12 17:00:00', 1, 1, 0, 'company', 1, 'Actual', 0, NULL, NULL, ''),
  (102, 1002, 'Tasks', 'Inspect fire extinguishers', 'Yearly inspection of all extinguishers.', 'High', '2025-01-08 09:00:00', '2025-01-09 17:00:00', 1, 1, 1, 'company', 1, 'Actual', 0, NULL, NULL, ''),
  (103, 1003, 'Tasks', 'Quarterly maintenance visit', 'Routine visit.', 'Low', '2025-01-15 09:00:00', '2025-01-20 17:00:00', 3, 1, 0, 'company', 1, 'Quoted', 0, NULL, NULL, ''),
  (104, 1004, 'Tasks', 'Fix leaking tap', 'Kitchen tap drips.', 'Normal', '2025-01-03 09:00:00', '2025-01-03 17:00:00', 1, 1, 1, 'person', 4, 'Actual', 1, 5, NULL, '');
CREATE TABLE task_app_field (token_id INTEGER, nature_id INTEGER, scheduled_time DATETIME, duration REAL);
INSERT INTO task_app_field VALUES (101, 11, '2025-01-10 09:00:00', 60), (102, 12, '2025-01-08 09:00:00', 120), (103, 11, '2025-01-15 09:00:00', 90), (104, 11, '2025-01-03 09:00:00', 30);
CREATE TABLE task_raised_by (token_id INTEGER, person_ref INTEGER, company_ref INTEGER, location_ref INTEGER, location_type TEXT, is_primary BOOLEAN);
INSERT INTO task_raised_by VALUES (101, 4, 1, 1, 'location', 1), (102, 4, 1, 1, 'location', 1), (103, 4, 1, 1, 'location', 1), (104, 4, 1, 1, 'person', 1);
CREATE TABLE task_work_log (id BIGINT, token_id INTEGER, ref INTEGER, workflow_id TEXT, worker_ref INTEGER, start_time DATETIME, duration INTEGER,
  log_html TEXT, log_plain TEXT, percentage_completed INTEGER, outcome_id INTEGER, signature TEXT, signature_of TEXT, payment_method_id INTEGER,
  custom_category_id INTEGER, timestamp DATETIME, payment_amount REAL, is_private BOOLEAN, mint_payment_ref TEXT, travel_to_time INTEGER,
  on_site_time INTEGER, travel_from_time INTEGER, asset_token_id INTEGER, worker_group_ref INTEGER, payment_exported BOOLEAN, modified_date DATETIME);
INSERT INTO task_work_log VALUES
  (63871000000000001, 102, 1002, 'Tasks', 1, '2025-01-08 09:00:00', 45, '<p>Checked level 1.</p>', 'Checked level 1.', 40, 0, '', '', 0, 0,
   '2025-01-08 09:45:00', 0, 0, '', 10, 45, 10, 402, 1, 0, '2025-01-08 09:45:00'),
  (63870000000000002, 104, 1004, 'Tasks', 1, '2025-01-03 09:00:00', 30, '<p>Replaced washer.</p>', 'Replaced washer.', 100, 0, '', '', 0, 0,
   '2025-01-03 09:30:00', 0, 0, '', 0, 30, 0, 0, 1, 0, '2025-01-03 09:30:00');
CREATE TABLE task_billing (id BIGINT, token_id INTEGER, ref INTEGER, workflow_id TEXT, date_occured DATETIME, billable_time INTEGER, category TEXT,
  charge_rate REAL, purchase_name TEXT, purchase_id INTEGER, purchase_supplier_ref INTEGER, purchase_external_ref TEXT, purchase_serial_no TEXT,
  purchase_quantity REAL, purchase_uom TEXT, purchase_sale_price REAL, purchase_location_id INTEGER, charge_client BOOLEAN, display_on_bill BOOLEAN,
  comment TEXT, worker_ref INTEGER, purchase_purchase_price REAL, cost_rate REAL, purchase_sys_serial_no INTEGER, asset_token_id INTEGER,
  cost_center_code_id INTEGER, tax_inclusive BOOLEAN, tax_exempt BOOLEAN, modified_date DATETIME, end_time DATETIME, related_worklog_id BIGINT,
  worker_group_ref INTEGER, force_template_prices BOOLEAN, order_ref INTEGER, quote_ref INTEGER, related_billing_id BIGINT, pre_paid_package_id INTEGER,
  purchase_sale_price_inclusive REAL, purchase_sale_tax_exclusive REAL, purchase_sale_tax_inclusive REAL, charge_rate_inclusive REAL,
  charge_rate_tax_inclusive REAL, charge_rate_tax_exclusive REAL, line_total REAL, discount_percent REAL, discount_amount REAL, group_id BIGINT,
  billing_category_id INTEGER, actual_billable_time INTEGER, actual_billable_time_recorded BOOLEAN);
INSERT INTO task_billing VALUES
  (63870000000000003, 104, 1004, 'Tasks', '2025-01-03 09:00:00', 30, 'Labour', 90, '', 0, 0, '', '', 0, '', 0, 0, 1, 1, 'Replaced washer', 1, 0, 45, 0, 0,
   1, 0, 0, '2025-01-03 09:30:00', '2025-01-03 09:30:00', 63870000000000002, 1, 0, 0, 0, 0, 0, 0, 0, 0, 99, 4.5, 4.09, 45, 0, 0, 0, 1, 30, 1);
CREATE TABLE task_sub_task (token_id INTEGER, sub_token_id INTEGER);
INSERT INTO task_sub_task VALUES (103, 101), (102, 101);
CREATE TABLE task_related_asset (token_id INTEGER, asset_token_id INTEGER, is_primary BOOLEAN);
INSERT INTO task_related_asset VALUES (101, 401, 1), (102, 402, 1), (102, 401, 0);
-- the site of a task: its contact (a ContactManagement ref) and address
-- the task's multi-value and audited custom fields (rows share an id; the app drops that column before it sends them back)
CREATE TABLE multi_field_value (id INTEGER, token_id INTEGER, field_name TEXT, value TEXT);
CREATE TABLE audited_field_value (id INTEGER, token_id INTEGER, field_name TEXT, value TEXT, changed_date DATETIME);
INSERT INTO wf_table (workflow_id, table_name, sort) VALUES ('Tasks', 'multi_field_value', 11), ('Tasks', 'audited_field_value', 12);
CREATE TABLE task_site (token_id INTEGER, contact_ref INTEGER, contact_name TEXT, contact_email TEXT, contact_phone TEXT, site_address TEXT);
INSERT INTO task_site VALUES (101, 4, 'Carol Customer', 'carol@acme.example', '02 9000 0004', '1 Main Street, Sydney NSW 2000'),
  (102, 4, 'Carol Customer', 'carol@acme.example', '02 9000 0004', '1 Main Street, Sydney NSW 2000'),
  (103, 3, 'Sam Smith', 'sam@example.com', '0400 000 003', '5 Depot Road, Botany NSW 2019'),
  (104, 4, 'Carol Customer', 'carol@acme.example', '02 9000 0004', '12 Home Avenue, Newtown NSW 2042');
CREATE TABLE person (token_id INTEGER, ref INTEGER, workflow_id TEXT, first_name TEXT, surname TEXT, email TEXT, phone TEXT, comp_ref INTEGER,
  inventory_markup_scale_id INTEGER, charge_markup_scale_id INTEGER, inventory_location_id INTEGER);
INSERT INTO person VALUES
  (201, 1, 'ContactManagement', 'Dana', 'Demo', 'dana@example.com', '0400 000 001', 0, 0, 0, 1),
  (202, 2, 'ContactManagement', 'Nora', 'Noaccess', 'nora@example.com', '0400 000 002', 0, 0, 0, 0),
  (203, 3, 'ContactManagement', 'Sam', 'Smith', 'sam@example.com', '0400 000 003', 0, 0, 0, 2),
  (204, 4, 'ContactManagement', 'Carol', 'Customer', 'carol@acme.example', '02 9000 0004', 1, 1, 1, 0);
CREATE TABLE person_billing_cost_rate (token_id INTEGER, billing_category_id INTEGER, cost_rate REAL);
INSERT INTO person_billing_cost_rate VALUES (201, 1, 48), (203, 1, 42);
CREATE TABLE company (token_id INTEGER, ref INTEGER, workflow_id TEXT, name TEXT, phone TEXT, is_supplier BOOLEAN,
  inventory_markup_scale_id INTEGER, charge_markup_scale_id INTEGER);
INSERT INTO company VALUES (301, 1, 'CompanyManagement', 'Acme Facilities', '02 9000 0000', 0, 1, 1), (302, 2, 'CompanyManagement', 'Best Supplies', '02 9000 1111', 1, 0, 0);
CREATE TABLE asset (token_id INTEGER, ref INTEGER, workflow_id TEXT, name TEXT, type_id INTEGER, serial_no TEXT, model TEXT, code TEXT,
  purchase_date DATETIME, company_ref INTEGER);
INSERT INTO asset VALUES (401, 1, 'AssetManagement', 'Air handler AHU-1', 1, 'AHU-0001', 'AirMax 300', 'AHU-1', '2020-03-01 00:00:00', 1),
  (402, 2, 'AssetManagement', 'Fire extinguisher FE-7', 2, 'FE-0007', 'Extin 9kg', 'FE-7', '2022-06-15 00:00:00', 1);
CREATE TABLE time_log (token_id INTEGER, workflow_id TEXT, ref INTEGER, type_id INTEGER, person_token_id INTEGER, start_time DATETIME, end_time DATETIME,
  notes TEXT, location TEXT, task_token_id INTEGER, duration INTEGER, break_minutes INTEGER, cost_center_code_id INTEGER, uid GUID);

-- Attachments (attachment_file holds the bytes: token_id 0 and a path for uploads not yet attached). attachment_type.type_id: a
-- categorisation item (type 5, below); attachment_access_right.access_level: an AttachmentView.AccessType name, person_ref 0 everyone.
CREATE TABLE attachment (id INTEGER PRIMARY KEY, token_id INTEGER, workflow_id TEXT, file_name TEXT, description TEXT, hidden BOOLEAN,
  uploaded_date DATETIME, user_ref INTEGER, location_type TEXT DEFAULT 'File', location_text TEXT DEFAULT '');
INSERT INTO attachment VALUES (1, 101, 'Tasks', 'filter.png', 'Filter label', 0, '2025-01-06 08:05:00', 1, 'File', ''),
  (2, 101, 'Tasks', '', 'AHU-1 manual', 0, '2025-01-06 08:06:00', 1, 'URL', 'https://help.example/manuals/ahu-1'),
  (3, 101, 'Tasks', 'quote.txt', 'Supplier quote', 0, '2025-01-06 08:07:00', 3, 'File', ''),
  (4, 101, 'Tasks', 'old-filter.png', 'Replaced photo', 1, '2025-01-06 08:08:00', 1, 'File', ''),
  (5, 101, 'Tasks', 'site-plan.txt', 'Site plan', 0, '2025-01-06 08:09:00', 1, 'File', '');
CREATE TABLE attachment_type (attachment_id INTEGER, type_id INTEGER);
INSERT INTO attachment_type VALUES (1, 501), (2, 502), (3, 503), (4, 501), (5, 502), (5, 501);
CREATE TABLE attachment_access_right (attachment_id INTEGER, person_ref INTEGER, access_level TEXT);
INSERT INTO attachment_access_right VALUES (1, 0, 'View'), (2, 0, 'List'), (3, 0, 'View'), (3, 1, 'None'), (4, 0, 'View'), (5, 1, 'View');
CREATE TABLE attachment_file (token_id INTEGER, file_name TEXT, data BLOB);
INSERT INTO attachment_file VALUES (101, 'filter.png', X'89504e470d0a1a0a0000000d4948445200000001000000010802000000907753de0000000c49444154789c63f8dfc0000004010180c52a185d0000000049454e44ae426082'),
  (101, 'quote.txt', CAST('Quote: 2 filters, $90' AS BLOB)), (101, 'site-plan.txt', CAST('Level 2, plant room B' AS BLOB));
CREATE TABLE auth_code (code TEXT PRIMARY KEY, token_id INTEGER, file_name TEXT, meta_data TEXT, expires DATETIME);

-- Crm, billing and inventory data
CREATE TABLE company_location (company_ref INTEGER, id INTEGER, full_address TEXT);
INSERT INTO company_location VALUES (1, 1, '1 Main Street, Sydney NSW 2000'), (2, 1, '5 Depot Road, Botany NSW 2019');
CREATE TABLE person_address (person_ref INTEGER, id INTEGER, full_address TEXT);
INSERT INTO person_address VALUES (4, 1, '12 Home Avenue, Newtown NSW 2042');
CREATE TABLE markup_charge_rate (scale_id INTEGER, billing_category_id INTEGER, charge_rate REAL);
INSERT INTO markup_charge_rate VALUES (1, 1, 95);
CREATE TABLE markup_percentage (scale_id INTEGER, inv_type_id INTEGER, percentage REAL);
INSERT INTO markup_percentage VALUES (1, 1, 20);
CREATE TABLE billing_time_track (id BIGINT, token_id INTEGER, time_tracker_settings_id INTEGER, billed BOOLEAN, billing_category_id INTEGER,
  billing_category TEXT, cost_center_code_id INTEGER);
CREATE TABLE billing_category_inv_item (billing_category_id INTEGER, inventory_item_id INTEGER, charge_client BOOLEAN);
INSERT INTO billing_category_inv_item VALUES (2, 1, 1);
CREATE TABLE inv_item (id INTEGER, in_use BOOLEAN, name TEXT, description TEXT, external_ref TEXT, type_id INTEGER, serialized BOOLEAN,
  last_purchase_price REAL, purchase_uom TEXT, purchase_no_items_per_unit INTEGER, purchase_gst_inclusive BOOLEAN, purchase_tax_exempt BOOLEAN,
  selling_price REAL, selling_uom TEXT, selling_no_items_per_unit INTEGER, selling_gst_inclusive BOOLEAN, selling_tax_exempt BOOLEAN, barcode TEXT,
  supplier_ref INTEGER, last_user_ref INTEGER, last_modified DATETIME, supplier_part_no TEXT, stocked BOOLEAN, diminishing BOOLEAN,
  safety_stock INTEGER, cost_price REAL, represents_labour BOOLEAN, code TEXT, manufacturer_ref INTEGER, model TEXT, cost_center_code_id INTEGER);
INSERT INTO inv_item VALUES
  (1, 1, 'Air filter F7', 'Pleated filter 592x592', 'AF-F7', 1, 0, 28, 'each', 1, 0, 0, 45, 'each', 1, 0, 0, '9300000000017', 2, 1, '2024-11-01 00:00:00', 'BS-AF7', 1, 1, 4, 28, 0, 'AF7', 0, 'F7', 2),
  (2, 1, 'Tap washer', 'Rubber washer 15mm', 'TW-15', 1, 0, 0.2, 'bag', 50, 0, 0, 1.5, 'each', 1, 0, 0, '9300000000024', 2, 1, '2024-11-01 00:00:00', 'BS-TW15', 1, 1, 50, 0.2, 0, 'TW15', 0, '15mm', 2);
CREATE TABLE inv_item_supplier (inv_item_id INTEGER, supplier_ref INTEGER, supplier_part_no TEXT, supplier_purchase_price REAL, is_primary BOOLEAN,
  last_user_ref INTEGER, last_modified DATETIME, purchase_gst_exempt BOOLEAN, purchase_gst_inclusive BOOLEAN);
INSERT INTO inv_item_supplier VALUES (1, 2, 'BS-AF7', 28, 1, 1, '2024-11-01 00:00:00', 0, 0), (2, 2, 'BS-TW15', 10, 1, 1, '2024-11-01 00:00:00', 0, 0);
CREATE TABLE inv_location (id INTEGER, name TEXT);
INSERT INTO inv_location VALUES (1, 'Main Warehouse'), (2, 'Van 2');
CREATE TABLE inv_item_location (inv_item_id INTEGER, location_id INTEGER, quantity REAL);
INSERT INTO inv_item_location VALUES (1, 1, 12), (2, 1, 200), (2, 2, 20);

CREATE TABLE news (id INTEGER PRIMARY KEY, title TEXT, posted DATETIME, body TEXT);
INSERT INTO news VALUES
  (1, 'Welcome to Torretor Mobile', '2025-01-02 08:00:00', '<p>Your tasks, clock and work logs are one tap away. See the <a href="https://help.example/mobile">mobile guide</a>.</p>'),
  (2, 'Fire safety month', '2025-01-06 08:00:00', '<p>All extinguishers are to be inspected by the end of January.</p>');

-- Tables the app syncs (LocalDb), column order as DbClasses.cs; mobile_* are served under that name and stored without the prefix
CREATE TABLE mobile_custom_view (Id INTEGER, Context TEXT, element_view_id INTEGER, Workflow TEXT, "Order" INTEGER, Name TEXT, form_id TEXT);
INSERT INTO mobile_custom_view VALUES
  (1, 'detail', 6, 'Tasks', 1, 'Title', NULL), (2, 'detail', 9, 'Tasks', 2, 'State', NULL), (3, 'detail', 3, 'Tasks', 3, 'Details', NULL),
  (4, 'detail', 47, 'Tasks', 6, 'Raised By', NULL), (5, 'detail', 18, 'Tasks', 15, 'Attachments', NULL),
  (101, 'detail', 2, 'Tasks', 4, 'Priority', NULL), (102, 'detail', 1, 'Tasks', 5, 'Due', NULL), (103, 'detail', 4, 'Tasks', 7, 'Site Contact', NULL),
  (104, 'detail', 7, 'Tasks', 8, 'Email', NULL), (105, 'detail', 8, 'Tasks', 9, 'Phone', NULL), (106, 'detail', 10, 'Tasks', 10, 'Site Address', NULL),
  (107, 'detail', 51, 'Tasks', 11, 'Last Work Log', NULL), (108, 'detail', 40, 'Tasks', 12, 'Related', NULL), (109, 'detail', 49, 'Tasks', 13, 'Sub Tasks', NULL),
  (110, 'detail', 50, 'Tasks', 14, 'Related Assets', NULL), (111, 'detail', 18, 'Tasks', 16, 'Work Logs', NULL),
  (112, 'detail', 53, 'Tasks', 17, 'Report', NULL), (113, 'detail', 48, 'Tasks', 18, 'Company Logo', NULL),
  (121, 'detail', 6, 'AssetManagement', 1, 'Name', NULL), (122, 'detail', 9, 'AssetManagement', 2, 'State', NULL),
  (123, 'detail', 2, 'AssetManagement', 3, 'Serial No', NULL), (124, 'detail', 1, 'AssetManagement', 4, 'Model', NULL),
  (128, 'detail', 5, 'AssetManagement', 5, 'Code', NULL), (125, 'detail', 40, 'AssetManagement', 6, 'History', NULL),
  (126, 'detail', 52, 'AssetManagement', 7, 'Tasks for this asset', NULL), (127, 'detail', 18, 'AssetManagement', 8, 'Inspections', NULL),
  (10, 'detail', 6, 'ContactManagement', 1, 'Name', NULL), (11, 'detail', 7, 'ContactManagement', 2, 'Email', NULL), (12, 'detail', 8, 'ContactManagement', 3, 'Phone', NULL);
CREATE TABLE mobile_custom_view_binding (custom_view_id INTEGER, Type TEXT, Binding_element TEXT, view_transform TEXT);
INSERT INTO mobile_custom_view_binding VALUES
  (1, 'text', 'task.description', 'default'), (2, 'text', 'token.current_place_display_name', 'default'), (3, 'text', 'task.details', 'default'),
  (101, 'text', 'task.priority', 'default'), (102, 'text', 'task.due_date', 'datetime'), (103, 'text', 'task_site.contact_name', 'default'),
  (103, 'ref', 'task_site.contact_ref', 'default'), (103, 'workflow', 'ContactManagement', 'default'), (104, 'text', 'task_site.contact_email', 'default'),
  (105, 'text', 'task_site.contact_phone', 'default'), (106, 'text', 'task_site.site_address', 'default'), (107, 'text', 'task_work_log.log_html', 'default'),
  (111, 'custom_view_name', 'work_logs', 'default'), (112, 'form_report_id', '1', 'default'), (113, 'hard_text', '1', 'default'),
  (121, 'text', 'asset.name', 'default'), (122, 'text', 'token.current_place_display_name', 'default'), (123, 'text', 'asset.serial_no', 'default'),
  (124, 'text', 'asset.model', 'default'), (126, 'related_search_id', '1', 'default'), (126, 'related_search_sort_column', 'token_id', 'default'),
  (126, 'related_search_sort_order', 'DESC', 'default'), (127, 'custom_view_name', 'inspections', 'default'), (128, 'text', 'asset.code', 'default'),
  (5, 'custom_view_name', 'attachments', 'default'),
  (10, 'text', 'person.first_name', 'default'), (11, 'text', 'person.email', 'default'), (12, 'text', 'person.phone', 'default');
-- The work log form (Worklog.cs): worklog_1 (status, times, root cause, outcome, action required), worklog_2 (log, related asset,
-- the other input elements, next appointment, signature, accept); Worklog finds them by form_id (and "status"/"Root Cause"/
-- "Related Asset" by name). Category types: 1 root cause, 2 action required, 3 outcome, 4 hazard (multiple mode).
INSERT INTO mobile_custom_view VALUES
  (601, 'worklog_1', 16, 'Tasks', 1, 'status', 'status'), (602, 'worklog_1', 14, 'Tasks', 2, 'Start Time', 'start_time'),
  (603, 'worklog_1', 14, 'Tasks', 3, 'End Time', 'end_time'), (604, 'worklog_1', 15, 'Tasks', 4, 'Duration', 'duration'),
  (605, 'worklog_1', 26, 'Tasks', 5, 'Root Cause', 'root_cause'), (606, 'worklog_1', 26, 'Tasks', 6, 'Outcome', 'outcome'),
  (607, 'worklog_1', 26, 'Tasks', 7, 'Action Required', 'action_required'),
  (608, 'worklog_1', 25, 'Tasks', 8, 'Action Required Comment', 'action_required_comment'),
  (621, 'worklog_2', 40, 'Tasks', 1, 'Work Done', NULL), (622, 'worklog_2', 11, 'Tasks', 2, 'Work Log', 'log'),
  (623, 'worklog_2', 17, 'Tasks', 3, 'Related Asset', 'related_asset'), (624, 'worklog_2', 26, 'Tasks', 4, 'Hazards Found', 'hazards'),
  (625, 'worklog_2', 22, 'Tasks', 5, 'Kilometres Travelled', 'km_travelled'), (626, 'worklog_2', 23, 'Tasks', 6, 'Meter Reading', 'meter_reading'),
  (627, 'worklog_2', 27, 'Tasks', 7, 'Site Contact', 'site_contact'), (628, 'worklog_2', 28, 'Tasks', 8, 'Contractor', 'contractor'),
  (629, 'worklog_2', 41, 'Tasks', 9, 'Follow-up Reason', 'follow_up_reason'), (630, 'worklog_2', 43, 'Tasks', 10, 'Hand Over To', 'hand_over_to'),
  (631, 'worklog_2', 29, 'Tasks', 11, 'Date Arrived', 'arrival_date'), (632, 'worklog_2', 30, 'Tasks', 12, 'Time Arrived', 'arrival_time'),
  (633, 'worklog_2', 40, 'Tasks', 13, 'Next Appointment', NULL), (634, 'worklog_2', 42, 'Tasks', 14, 'Set Next Appointment', 'set_next_app'),
  (635, 'worklog_2', 32, 'Tasks', 15, 'Next Appointment Start', 'next_app_start_time'),
  (636, 'worklog_2', 15, 'Tasks', 16, 'Next Appointment Duration', 'next_app_duration'),
  (637, 'worklog_2', 33, 'Tasks', 17, 'Follow-up Date', 'follow_up_date'), (638, 'worklog_2', 34, 'Tasks', 18, 'Callback Time', 'callback_time'),
  (639, 'worklog_2', 31, 'Tasks', 19, 'Customer Signature', 'signature'), (640, 'worklog_2', 12, 'Tasks', 20, 'Accept', 'save');
INSERT INTO mobile_custom_view_binding VALUES
  (605, 'category_type_id', '1', 'default'), (606, 'category_type_id', '3', 'default'), (607, 'category_type_id', '2', 'default'),
  (624, 'category_type_id', '4', 'default'), (624, 'category_mode', 'Multiple', 'default');
CREATE TABLE mobile_workflow_order_option (WorkflowId TEXT, Name TEXT, "Column" TEXT, "Desc" INTEGER, is_default INTEGER, view_transform_sort TEXT,
  view_transform_major TEXT, view_transform_minor TEXT, View_Column TEXT);
INSERT INTO mobile_workflow_order_option VALUES
  ('Tasks', 'Perform Date', 'perform_date', 0, 1, 'default', 'date', 'default', 'perform_date'),
  ('Tasks', 'State', 'token_current_place', 0, 0, 'default', 'default', 'default', 'token_current_place'),
  ('ContactManagement', 'Name', 'token_display_name', 0, 1, 'default', 'default', 'default', 'token_display_name');
CREATE TABLE mobile_workflow_prefix (WorkflowId TEXT, Prefix TEXT);
INSERT INTO mobile_workflow_prefix VALUES ('Tasks', 'TSK'), ('ContactManagement', 'CON'), ('CompanyManagement', 'COM'), ('AssetManagement', 'AST'), ('TimeLogs', 'TL');
CREATE TABLE mobile_appstate_int_server ("Key" TEXT, Value INTEGER);
INSERT INTO mobile_appstate_int_server VALUES ('worklist_page_size', 50);
CREATE TABLE mobile_appstate_string_server ("Key" TEXT, Value TEXT);
INSERT INTO mobile_appstate_string_server VALUES ('support_email', 'support@example.com');
CREATE TABLE categorisation_type (id INTEGER, name TEXT, allow_delete BOOLEAN);
INSERT INTO categorisation_type VALUES (1, 'Root Cause', 0), (2, 'Action Required', 0);
CREATE TABLE categorisation_item (categorisation_type_id INTEGER, id INTEGER, parent_id INTEGER, name TEXT, full_path TEXT, description TEXT,
  selectable INTEGER, deleted BOOLEAN);
INSERT INTO categorisation_item VALUES (1, 4, 0, 'Wear', 'Wear', '', 0, 0), (1, 5, 4, 'Worn washer', 'Wear/Worn washer', '', 1, 0),
  (1, 6, 0, 'Misuse', 'Misuse', '', 1, 0), (2, 7, 0, 'Quote required', 'Quote required', '', 1, 0);
-- the work log form's categories (see its custom views above)
INSERT INTO categorisation_type VALUES (3, 'Outcome', 0), (4, 'Hazard', 0);
INSERT INTO categorisation_item VALUES (2, 301, 0, 'Return visit', 'Return visit', '', 1, 0), (2, 302, 0, 'Order parts', 'Order parts', '', 1, 0),
  (3, 311, 0, 'Resolved', 'Resolved', '', 1, 0), (3, 312, 0, 'Not resolved', 'Not resolved', '', 0, 0),
  (3, 313, 312, 'Awaiting parts', 'Not resolved/Awaiting parts', '', 1, 0), (3, 314, 312, 'No access', 'Not resolved/No access', '', 1, 0),
  (4, 321, 0, 'Electrical', 'Electrical', '', 1, 0), (4, 322, 0, 'Working at heights', 'Working at heights', '', 1, 0),
  (4, 323, 0, 'Confined space', 'Confined space', '', 1, 0);
CREATE TABLE central_required_fields (workflow_id TEXT, table_name TEXT, field_name TEXT, required BOOLEAN, workflow_display_name TEXT, field_display_name TEXT);
INSERT INTO central_required_fields VALUES ('Tasks', 'task_work_log', 'log_plain', 1, 'Tasks', 'Work Log');
CREATE TABLE billing_category (id INTEGER, category_name TEXT, charge_rate REAL, parent_id INTEGER, path TEXT, cost_rate REAL, cost_center_code_id INTEGER,
  link_type TEXT, link_id INTEGER, is_quantity BOOLEAN, unit TEXT, hidden BOOLEAN, is_labour BOOLEAN);
INSERT INTO billing_category VALUES (1, 'Labour', 90, 0, 'Labour', 45, 1, '', 0, 0, 'hour', 0, 1), (2, 'Call-out Fee', 60, 0, 'Call-out Fee', 0, 1, '', 0, 1, 'each', 0, 0),
  (3, 'Travel', 50, 0, 'Travel', 25, 1, '', 0, 0, 'hour', 0, 1);
CREATE TABLE cost_center_code (id INTEGER, name TEXT, external_ref TEXT, invoice_line_text TEXT);
INSERT INTO cost_center_code VALUES (1, 'Service', 'CC-100', 'Service'), (2, 'Parts', 'CC-200', 'Parts');
CREATE TABLE work_log_time_track_settings (workflow_id TEXT, state TEXT, include_in_total INTEGER, id INTEGER);
INSERT INTO work_log_time_track_settings VALUES ('Tasks', 'InProgress', 1, 1);
CREATE TABLE billing_time_track_settings (id INTEGER, billing_category_id INTEGER, charge_client BOOLEAN);
INSERT INTO billing_time_track_settings VALUES (1, 1, 1);
CREATE TABLE billing_time_track_states (id INTEGER, state TEXT, workflow_id TEXT);
INSERT INTO billing_time_track_states VALUES (1, 'InProgress', 'Tasks');
CREATE TABLE desktop_link (id INTEGER, name TEXT, url TEXT, type TEXT, is_help BOOLEAN);
INSERT INTO desktop_link VALUES (1, 'Latest News', '~/news', 'ext_news', 0), (2, 'Mobile Guide', 'https://help.example/mobile', 'ext_help', 1);
CREATE TABLE locking_period_groups (group_name TEXT, display_name TEXT, active BOOLEAN, date_field TEXT, lock_date TEXT);
INSERT INTO locking_period_groups VALUES ('WorkLogsStart', 'Work Logs', 1, 'start_time', '2024-12-31'), ('BillingItemsOccurred', 'Billing', 1, 'date_occured', '2024-12-31');
CREATE TABLE central_images (id INTEGER, imagedata BLOB, filename TEXT, name TEXT);
INSERT INTO central_images VALUES (1, X'89504e470d0a1a0a0000000d4948445200000001000000010802000000907753de0000000c49444154789c63f8dfc0000004010180c52a185d0000000049454e44ae426082', 'logo.png', 'Logo');
CREATE TABLE related_search_queries (id INTEGER, workflow TEXT, name TEXT, related_workflow TEXT, query TEXT, icon INTEGER, code_name TEXT);
INSERT INTO related_search_queries VALUES
  (1, 'AssetManagement', 'Tasks for this asset', 'Tasks', 'SELECT token_id FROM task_related_asset WHERE asset_token_id IN ({0})', 1, 'asset_tasks'),
  (2, 'ContactManagement', 'Tasks raised', 'Tasks', 'SELECT r.token_id FROM task_raised_by r JOIN tokens p ON p.ref = r.person_ref AND p.workflow = ''ContactManagement'' WHERE p.tokenId IN ({0})', 2, 'contact_tasks');
CREATE TABLE form_report (id INTEGER, workflow_id TEXT, report_file_name TEXT, report_display_name TEXT, format TEXT, group_by TEXT, show_portal BOOLEAN, description TEXT);
INSERT INTO form_report VALUES (1, 'Tasks', 'TaskSummary.rpt', 'Task Summary', 'html', '', 1, 'A summary of the task');
CREATE TABLE form_report_parameter (form_report_id INTEGER, id INTEGER, parameter_name TEXT, parameter_value TEXT);
INSERT INTO form_report_parameter VALUES (1, 1, 'token_id', 'token_id'), (1, 2, 'workflow', 'workflow');
CREATE TABLE time_log_type (id INTEGER, name TEXT, allow_timesheet BOOLEAN, allow_time_log BOOLEAN, accounting_payroll_category TEXT, is_work_log BOOLEAN,
  allocate_resource BOOLEAN, is_time_point BOOLEAN, is_break BOOLEAN);
INSERT INTO time_log_type VALUES (1, 'Clock On', 1, 0, 'ORD', 0, 0, 1, 0), (2, 'Clock Off', 1, 0, 'ORD', 0, 0, 1, 0), (3, 'Lunch', 1, 1, 'BRK', 0, 0, 0, 1),
  (4, 'Training', 1, 1, 'ORD', 0, 1, 0, 0);

-- Checklists and asset inspections (Checklists.cs, Survey.cs, AssetInspection.cs). Task natures are categorisation type 9, asset types
-- type 24. Tasks of nature 13 (task 150) get two checklists (links workflow Tasks, nature_id = the task nature): "Site Safety" (required,
-- display_tab *_required, new each work log: "always") and "Job Record" (kept: "once"); their related assets get the inspection of
-- their asset type (links workflow AssetManagement, nature_id = the asset type, task_nature_id = the task nature). Response types:
-- ViewDescriptorChecklistQuestionSource; "passorfail" options are 1 Pass, 2 Fail, 3 N/A, 4 Rectified (AssetInspection.PassFailResult).
-- Conditional groups: "one" or "all" of their conditions (question, option of the same section).
INSERT INTO categorisation_type VALUES (9, 'Task Nature', 0), (24, 'Asset Type', 0);
INSERT INTO categorisation_item VALUES (9, 11, 0, 'Maintenance', 'Maintenance', '', 1, 0), (9, 12, 0, 'Inspection', 'Inspection', '', 1, 0),
  (9, 13, 0, 'Site inspection', 'Site inspection', '', 1, 0),
  (24, 1, 0, 'HVAC', 'HVAC', '', 1, 0), (24, 2, 0, 'Fire equipment', 'Fire equipment', '', 1, 0);
INSERT INTO tokens VALUES (150, 1050, 'Tasks', 'InProgress', 1, 'Site safety inspection', '2025-01-11 09:00:00', '2025-01-10 08:00:00', 1, 1);
INSERT INTO task (token_id, ref, workflow_id, description, details, priority, perform_date, due_date, assigned_user_ref, assigned_group_ref, responded,
  bill_to_type, bill_to, invoice_type, billing_tax_inclusive, action_required_comment) VALUES (150, 1050, 'Tasks', 'Site safety inspection',
  'Safety checks of the plant room and its equipment.', 'Normal', '2025-01-11 09:00:00', '2025-01-14 17:00:00', 1, 1, 0, 'company', 1, 'Actual', 0, '');
INSERT INTO task_app_field VALUES (150, 13, '2025-01-11 09:00:00', 90);
INSERT INTO task_raised_by VALUES (150, 4, 1, 1, 'location', 1);
INSERT INTO task_site VALUES (150, 4, 'Carol Customer', 'carol@acme.example', '02 9000 0004', '1 Main Street, Sydney NSW 2000');
INSERT INTO task_related_asset VALUES (150, 402, 1), (150, 401, 0);
-- ten more extinguishers of task 150, so that its inspections list has two pages
WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 10)
INSERT INTO tokens SELECT 449 + i, 2 + i, 'AssetManagement', 'InService', 1, 'Fire extinguisher FE-' || (100 + i), '2024-12-05 09:00:00', '2024-12-05 09:00:00', 1, 1 FROM n;
INSERT INTO asset (token_id, ref, workflow_id, name, type_id, serial_no, model, code, purchase_date, company_ref)
  SELECT tokenId, ref, workflow, displayName, 2, 'FE-0' || (ref + 98), 'Extin 2kg', 'FE-' || (ref + 98), '2023-03-01 00:00:00', 1 FROM tokens WHERE tokenId BETWEEN 450 AND 459;
INSERT INTO task_related_asset SELECT 150, tokenId, 0 FROM tokens WHERE tokenId BETWEEN 450 AND 459;
INSERT INTO transition_log (tokenId, wfUser, wfUser_name, workflow, workflowDN, transition, transitionDN, status, transitionTime, previousOwner, currentOwner,
  previousPlace, currentPlace, previousWfVersion, currentWfVersion, additionalInfo, isAutoTransition, itemId, timeTrackId) VALUES
  (150, 1, 'Dana Demo', 'Tasks', 'Tasks', 'StartWork', 'Start Work', 'ok', '2025-01-11 09:00:00', 1, 1, 'Assigned', 'InProgress', '3.2', '3.2', '', 0, 0, 0);
INSERT INTO transitions VALUES ('AssetManagement', 'SaveInspectionMobile', 'Save Inspection', '*', NULL, 0, 2);
INSERT INTO transition_property VALUES ('AssetManagement', 'SaveInspectionMobile', 'allow_mobile_ui', 'false');
INSERT INTO mobile_custom_view VALUES (641, 'worklog_2', 18, 'Tasks', 18, 'Checklists', NULL), (642, 'worklog_2', 18, 'Tasks', 18, 'Inspections', NULL);
INSERT INTO mobile_custom_view_binding VALUES (641, 'custom_view_name', 'checklists', 'default'), (642, 'custom_view_name', 'inspections', 'default');
UPDATE mobile_custom_view SET element_view_id = 56, Name = 'Inspection History' WHERE Id = 127;
CREATE TABLE survey_link (id INTEGER, workflow_id TEXT, nature_id INTEGER, survey_type_id INTEGER, required BOOLEAN, display_form TEXT, display_tab TEXT,
  display_tab_status TEXT, display_order INTEGER, display_occurance TEXT, display_mobile BOOLEAN, display_desktop BOOLEAN, read_only BOOLEAN,
  task_nature_id INTEGER, apply_subcategories BOOLEAN, task_nature_apply_subcategories BOOLEAN);
INSERT INTO survey_link VALUES (1, 'Tasks', 13, 1, 1, 'worklog', 'Checklists_required', '', 1, 'always', 1, 1, 0, 0, 0, 0),
  (2, 'Tasks', 13, 2, 0, 'worklog', 'Checklists', '', 2, 'once', 1, 1, 0, 0, 0, 0),
  (3, 'AssetManagement', 2, 3, 0, 'worklog', 'Inspections', '', 3, 'always', 1, 1, 0, 13, 0, 0),
  (4, 'AssetManagement', 1, 4, 0, 'worklog', 'Inspections', '', 4, 'always', 1, 1, 0, 13, 0, 0);
CREATE TABLE survey_type (id INTEGER, workflow TEXT, description TEXT, name TEXT, index_type TEXT, help_file TEXT, is_sub_survey BOOLEAN,
  show_fa_link BOOLEAN, editable BOOLEAN);
INSERT INTO survey_type VALUES (1, 'Tasks', 'Before and after work on site', 'Site Safety', '', '', 0, 0, 1),
  (2, 'Tasks', 'Readings of the job', 'Job Record', '', '', 0, 0, 1),
  (3, 'AssetManagement', 'Extinguisher inspection', 'Extinguisher Inspection', '', '', 0, 0, 1),
  (4, 'AssetManagement', 'Air handler inspection', 'HVAC Inspection', '', '', 0, 0, 1);
CREATE TABLE survey_section (id INTEGER, survey_type_id INTEGER, name TEXT, description TEXT, number INTEGER, image_id INTEGER, clone_id INTEGER);
INSERT INTO survey_section VALUES (11, 1, 'Arrival', '', 1, 1, 0), (12, 1, 'Sign-off', '', 2, 0, 0), (21, 2, 'Readings', '', 1, 0, 0),
  (31, 3, 'Condition', '', 1, 0, 0), (41, 4, 'Condition', '', 1, 0, 0);
CREATE TABLE survey_question (survey_type_id INTEGER, id INTEGER, question TEXT, response_type TEXT, section_id INTEGER, is_required BOOLEAN,
  number INTEGER, categorisation_type_id INTEGER, index_table_name TEXT, index_field_name TEXT, index_field_type TEXT, index_ref_field TEXT,
  index_use_workflow_also_as_key BOOLEAN, index_workflow_field TEXT, index_audited_field_name_id INTEGER, tip TEXT, attachment_type_id INTEGER,
  group_name TEXT, group_highlight BOOLEAN, group_valid_option_id INTEGER, word_mapping_text TEXT, use_token_display_name BOOLEAN,
  conditional_group_id BIGINT, derived_response_expression TEXT, prefix_section_name BOOLEAN);
INSERT INTO survey_question (survey_type_id, id, question, response_type, section_id, is_required, number, categorisation_type_id,
  conditional_group_id, derived_response_expression) VALUES
  (1, 101, 'Site conditions', 'separator', 11, 0, 1, 0, 0, ''), (1, 102, 'Area made safe', 'check', 11, 1, 2, 0, 0, ''),
  (1, 103, 'Hazards present?', 'option', 11, 1, 3, 0, 0, ''), (1, 104, 'Describe the hazards', 'text_multi', 11, 1, 4, 0, 1, ''),
  (1, 105, 'Hazard types', 'category', 11, 0, 5, 4, 0, ''), (1, 106, 'PPE worn', 'list', 11, 0, 6, 0, 0, ''),
  (1, 107, 'Power isolated', 'check_note', 11, 0, 7, 0, 0, ''),
  (1, 121, 'Site contact', 'contact', 12, 0, 1, 0, 0, ''), (1, 122, 'Contractor company', 'company', 12, 0, 2, 0, 0, ''),
  (1, 123, 'Supervisor signature', 'signature', 12, 0, 3, 0, 0, ''), (1, 124, 'Risk rating', 'derived', 12, 0, 4, 0, 0, 'Low'),
  (2, 201, 'Equipment tag', 'text_single', 21, 0, 1, 0, 0, ''), (2, 202, 'Units serviced', 'int', 21, 0, 2, 0, 0, ''),
  (2, 203, 'Pressure (kPa)', 'float', 21, 0, 3, 0, 0, ''), (2, 204, 'Last service date', 'date', 21, 0, 4, 0, 0, ''),
  (2, 205, 'Time finished', 'time', 21, 0, 5, 0, 0, ''), (2, 206, 'Next service due', 'datetime', 21, 0, 6, 0, 0, ''),
  (2, 207, 'Overall result', 'passorfail', 21, 0, 7, 0, 0, ''),
  (3, 301, 'Result', 'passorfail', 31, 1, 1, 0, 0, ''), (3, 302, 'Fault found', 'text_single', 31, 0, 2, 0, 2, ''),
  (3, 303, 'Gauge in the green', 'check', 31, 0, 3, 0, 0, ''),
  (4, 401, 'Result', 'passorfail', 41, 1, 1, 0, 0, ''), (4, 402, 'Filter condition', 'option', 41, 0, 2, 0, 0, '');
UPDATE survey_question SET index_table_name = '', index_field_name = '', index_field_type = '', index_ref_field = '', index_use_workflow_also_as_key = 0,
  index_workflow_field = '', index_audited_field_name_id = 0, tip = '', attachment_type_id = 0, group_name = '', group_highlight = 0,
  group_valid_option_id = 0, word_mapping_text = '', use_token_display_name = 0, prefix_section_name = 0;
CREATE TABLE survey_option (survey_type_id INTEGER, survey_question_id INTEGER, id INTEGER, text TEXT, is_default BOOLEAN, text_value TEXT,
  highlight_colour TEXT, recommendation1 TEXT, cost1 REAL, price1 REAL, recommendation2 TEXT, cost2 REAL, price2 REAL, display_order INTEGER);
INSERT INTO survey_option (survey_type_id, survey_question_id, id, text, display_order) VALUES
  (1, 103, 1031, 'Yes', 1), (1, 103, 1032, 'No', 2), (1, 106, 1061, 'Gloves', 1), (1, 106, 1062, 'Helmet', 2), (1, 106, 1063, 'Boots', 3),
  (1, 106, 1064, 'Goggles', 4), (4, 402, 4021, 'Clean', 1), (4, 402, 4022, 'Dirty', 2),
  (2, 207, 1, 'Pass', 1), (2, 207, 2, 'Fail', 2), (2, 207, 3, 'N/A', 3), (2, 207, 4, 'Rectified', 4),
  (3, 301, 1, 'Pass', 1), (3, 301, 2, 'Fail', 2), (3, 301, 3, 'N/A', 3), (3, 301, 4, 'Rectified', 4),
  (4, 401, 1, 'Pass', 1), (4, 401, 2, 'Fail', 2), (4, 401, 3, 'N/A', 3), (4, 401, 4, 'Rectified', 4);
UPDATE survey_option SET is_default = 0, text_value = lower(text), highlight_colour = '', recommendation1 = '', cost1 = 0, price1 = 0,
  recommendation2 = '', cost2 = 0, price2 = 0;
CREATE TABLE survey_conditional_question_condition (survey_type_id INTEGER, conditional_group_id BIGINT, question_id INTEGER, option_id INTEGER);
INSERT INTO survey_conditional_question_condition VALUES (1, 1, 103, 1031), (3, 2, 301, 2), (3, 2, 301, 4);
CREATE TABLE survey_conditional_question_group (survey_type_id INTEGER, id BIGINT, condition_type TEXT, name TEXT);
INSERT INTO survey_conditional_question_group VALUES (1, 1, 'one', 'Hazards present'), (3, 2, 'one', 'Failed or rectified');
-- Filled-in checklists (content of the item's token): the assets' past inspections, made in task 104
CREATE TABLE survey_response_detail (id BIGINT, survey_type_id INTEGER, item_ref INTEGER, workflow TEXT, user_ref INTEGER, display_form TEXT,
  task_token_id INTEGER, inspection_result INTEGER, work_log_id BIGINT, time_stamp DATETIME, modified_date DATETIME);
INSERT INTO survey_response_detail VALUES
  (63860000000000011, 3, 2, 'AssetManagement', 1, 'worklog', 104, 1, 63870000000000002, '2024-07-01 09:00:00', '2024-07-01 09:00:00'),
  (63860000000000012, 4, 1, 'AssetManagement', 1, 'worklog', 104, 2, 63870000000000002, '2024-07-01 09:20:00', '2024-07-01 09:20:00');
CREATE TABLE survey_response (survey_response_detail_id BIGINT, survey_type_id INTEGER, section_id INTEGER, question_id INTEGER, option_id INTEGER,
  item_ref INTEGER, workflow TEXT, text_response TEXT, int_response INTEGER, datetime_response DATETIME);
INSERT INTO survey_response VALUES
  (63860000000000011, 3, 31, 301, 1, 2, 'AssetManagement', 'Pass', 0, '1753-01-01 00:00:00'),
  (63860000000000011, 3, 31, 303, 1, 2, 'AssetManagement', '', 0, '1753-01-01 00:00:00'),
  (63860000000000012, 4, 41, 401, 2, 1, 'AssetManagement', 'Fail', 0, '1753-01-01 00:00:00'),
  (63860000000000012, 4, 41, 402, 4022, 1, 'AssetManagement', 'Dirty', 0, '1753-01-01 00:00:00');

-- When each synced table last changed (a table whose row is newer than the app's copy is synced again)
CREATE TABLE table_modified_status (table_name TEXT PRIMARY KEY, last_modified DATETIME);
INSERT INTO table_modified_status SELECT name, '2025-01-01 00:00:00' FROM sqlite_master WHERE type = 'table' AND name IN
  ('mobile_custom_view', 'mobile_custom_view_binding', 'mobile_workflow_order_option', 'mobile_workflow_prefix', 'mobile_appstate_int_server',
   'mobile_appstate_string_server', 'workflow_place_sort_order', 'survey_link', 'survey_type', 'survey_section', 'survey_question', 'survey_option',
   'survey_conditional_question_condition', 'survey_conditional_question_group', 'categorisation_item', 'categorisation_type', 'workflow',
   'central_required_fields', 'billing_category', 'cost_center_code', 'work_log_time_track_settings', 'billing_time_track_settings',
   'billing_time_track_states', 'desktop_link', 'locking_period_groups', 'central_images', 'related_search_queries', 'form_report',
   'form_report_parameter', 'time_log_type');

-- Signature, attachments and the work logs view: attachment types; the terms the signature shows (~/ is this server); the work log
-- form's signature with terms and its attachment count; the read-only work log (context work_log_view) and a signed log to read.
INSERT INTO categorisation_type VALUES (5, 'Attachment Type', 0);
INSERT INTO categorisation_item VALUES (5, 501, 0, 'Photos', 'Photos', '', 1, 0), (5, 502, 0, 'Plans and Manuals', 'Plans and Manuals', '', 1, 0),
  (5, 503, 0, 'Quotes', 'Quotes', '', 1, 0);
UPDATE global_property SET value = 'true' WHERE name = 'Tasks.TOS.Enabled';
INSERT INTO global_property VALUES ('Tasks.TOS.NavigateUrl', '~/tos'), ('Tasks.TOS.AgreeButtonText', 'I Agree');
UPDATE mobile_custom_view SET element_view_id = 19 WHERE Id = 639;
INSERT INTO mobile_custom_view VALUES (650, 'worklog_2', 57, 'Tasks', 19, 'Attachments', 'attachment_controls'),
  (651, 'work_log_view', 2, 'Tasks', 1, 'Start Time', NULL), (652, 'work_log_view', 2, 'Tasks', 2, 'Duration', NULL),
  (653, 'work_log_view', 3, 'Tasks', 3, 'Work Log', NULL), (654, 'work_log_view', 19, 'Tasks', 4, 'Customer Signature', 'signature');
INSERT INTO mobile_custom_view_binding VALUES (651, 'text', 'start_time', 'datetime'), (652, 'text', 'duration', 'duration'),
  (653, 'text', 'log_plain', 'default');
UPDATE task_work_log SET signature = 'iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP438AAAAQBAYDFKhhdAAAAAElFTkSuQmCC', signature_of = 'Carol Customer'
  WHERE id = 63871000000000001;

-- Form actions and billing on the work log: the billing form (context billing; BillingForm shows the fields of the line's kind),
-- the inventory search (inv_search), the time-track billing form (time_track_billing) before Pause Work leaves the billable In Progress,
-- the work log's time-track category and cost centre and its billing list; inventory prices marked up by the bill-to's scale;
-- negative billing disabled for the field technicians.
INSERT INTO group_policy VALUES (1, 'Tasks', 'DisableNegativeBilling');
UPDATE global_property SET value = 'true' WHERE name = 'inventory.useItemMarkup';
INSERT INTO transitions VALUES ('Tasks', 'PauseWork', 'Pause Work', 'InProgress', 'Assigned', 0, 6);
INSERT INTO transition_property VALUES ('Tasks', 'PauseWork', 'allow_mobile_ui', 'true'), ('Tasks', 'PauseWork', 'mobile_form', 'time_track_billing'),
  ('Tasks', 'PauseWork', 'transition_type', 'normal');
INSERT INTO mobile_custom_view VALUES
  (701, 'worklog_1', 35, 'Tasks', 4, 'Billing Category', 'category'), (702, 'worklog_1', 36, 'Tasks', 4, 'Cost Centre Code', 'cost_centre_code'),
  (703, 'worklog_2', 39, 'Tasks', 2, 'Billing', 'billing'),
  (711, 'billing', 35, 'Tasks', 1, 'Category', 'category'), (712, 'billing', 44, 'Tasks', 2, 'Inventory Item', 'inv_item'),
  (713, 'billing', 25, 'Tasks', 3, 'Purchase', 'purchase'), (714, 'billing', 43, 'Tasks', 4, 'Worker', 'worker'),
  (715, 'billing', 14, 'Tasks', 5, 'Start Time', 'start_time'), (716, 'billing', 14, 'Tasks', 6, 'End Time', 'end_time'),
  (717, 'billing', 15, 'Tasks', 7, 'Billable Time', 'billable_time'), (718, 'billing', 23, 'Tasks', 8, 'Quantity', 'quantity'),
  (719, 'billing', 23, 'Tasks', 9, 'Charge Rate', 'charge_rate'), (720, 'billing', 23, 'Tasks', 10, 'Sale Price', 'sale_price'),
  (721, 'billing', 23, 'Tasks', 11, 'Cost Rate', 'cost_rate'), (722, 'billing', 23, 'Tasks', 12, 'Purchase Price', 'purchase_price'),
  (723, 'billing', 23, 'Tasks', 13, 'Discount', 'discount'), (724, 'billing', 42, 'Tasks', 14, 'Tax Exempt', 'tax_exempt'),
  (725, 'billing', 41, 'Tasks', 15, 'Charge Client', 'charge_client'), (726, 'billing', 36, 'Tasks', 16, 'Cost Centre Code', 'cost_centre_code'),
  (727, 'billing', 17, 'Tasks', 17, 'Related Asset', 'related_asset'), (728, 'billing', 11, 'Tasks', 18, 'Comment', 'comment'),
  (731, 'inv_search', 25, 'Tasks', 1, 'Name', 'name'), (732, 'inv_search', 45, 'Tasks', 2, 'Identifier', 'id'),
  (733, 'inv_search', 46, 'Tasks', 3, 'Location', 'location'), (734, 'inv_search', 28, 'Tasks', 4, 'Supplier', 'supplier'),
  (735, 'inv_search', 42, 'Tasks', 5, 'In Use', 'in_use'), (736, 'inv_search', 42, 'Tasks', 6, 'In Stock', 'in_stock'),
  (741, 'time_track_billing', 37, 'Tasks', 1, 'Time in State', NULL), (742, 'time_track_billing', 35, 'Tasks', 2, 'Billing Category', 'category'),
  (743, 'time_track_billing', 36, 'Tasks', 3, 'Cost Centre Code', 'cost_centre_code'), (744, 'time_track_billing', 38, 'Tasks', 4, 'Add', 'add');
