-- Stand-in DIO Storage database (SQLite): its study table with just the columns FastPACSAdmin reads or writes.
CREATE TABLE DICOMSTUDY (PATH TEXT, PATIENTID TEXT, PATIENTNAME TEXT);
