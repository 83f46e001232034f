-- Stand-in for the pharmacy system's (Kroll) database: only the tables and columns that SRHKRollLib reads.
-- sqlite3 kroll.db < stubs/kroll.sql
CREATE TABLE Facility (ID INTEGER PRIMARY KEY, Name TEXT, Address TEXT, City TEXT, Province TEXT, PostalCode TEXT, Phone TEXT);
CREATE TABLE Patient (ID INTEGER PRIMARY KEY, FacID INTEGER, LastName TEXT, FirstName TEXT, Birthday TEXT, Sex TEXT, Room TEXT);
CREATE TABLE Rx (RxNum INTEGER PRIMARY KEY, PatID INTEGER, DrugName TEXT, Strength TEXT, SIG TEXT, Qty REAL, Doctor TEXT, FillDate TEXT);
INSERT INTO Facility VALUES (1, 'Maple Grove Care', '12 Maple St', 'Toronto', 'ON', 'M4B 1B3', '416-555-0101');
INSERT INTO Facility VALUES (2, 'Lakeview Manor', '80 Shore Rd', 'Barrie', 'ON', 'L4M 2X1', '705-555-0144');
INSERT INTO Patient VALUES (101, 1, 'Smith', 'Alice', '1941-03-02', 'F', '12A');
INSERT INTO Patient VALUES (102, 1, 'Brown', 'Henry', '1938-11-19', 'M', '14B');
INSERT INTO Patient VALUES (201, 2, 'Lee', 'Grace', '1945-06-30', 'F', '3');
INSERT INTO Rx VALUES (5001, 101, 'Metformin', '500mg', '1 tablet twice daily', 60, 'Dr. Patel', '2026-12-01');
INSERT INTO Rx VALUES (5002, 101, 'Atorvastatin', '20mg', '1 tablet at bedtime', 30, 'Dr. Patel', '2026-12-01');
INSERT INTO Rx VALUES (5003, 102, 'Ramipril', '5mg', '1 capsule daily', 30, 'Dr. Wong', '2026-12-03');
INSERT INTO Rx VALUES (5004, 201, 'Levothyroxine', '50mcg', '1 tablet before breakfast', 30, 'Dr. Wong', '2026-12-02');
