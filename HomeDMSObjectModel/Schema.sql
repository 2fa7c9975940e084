CREATE TABLE Document (
    document_id int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(255) NULL
);
CREATE TABLE Tag (
    TagId int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(255) NULL
);
CREATE TABLE Pages (
    PageId int IDENTITY(1,1) PRIMARY KEY,
    DocumentId int NOT NULL REFERENCES Document (document_id)
);
CREATE TABLE Document_Tag (
    document_id int NOT NULL REFERENCES Document (document_id),
    tag_id int NOT NULL REFERENCES Tag (TagId),
    PRIMARY KEY (document_id, tag_id)
);
