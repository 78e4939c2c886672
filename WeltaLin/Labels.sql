create table Labels (LanguageId int, LanguageCode varchar(10), Name varchar(100), Display varchar(1000), Context varchar(100));
