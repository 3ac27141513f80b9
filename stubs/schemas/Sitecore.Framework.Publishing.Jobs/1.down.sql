DROP TABLE PublishJobs;
