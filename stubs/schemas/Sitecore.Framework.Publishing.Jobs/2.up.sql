CREATE TABLE PublishJobQueue (JobId TEXT NOT NULL REFERENCES PublishJobs (Id));
