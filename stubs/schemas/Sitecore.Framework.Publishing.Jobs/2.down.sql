DROP TABLE PublishJobQueue;
