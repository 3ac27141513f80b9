DROP TABLE PublishManifests;
