Create Table T_User(Id uniqueidentifier not null primary key, Name nvarchar(50) not null, Deleted bit not null, CreateBy uniqueidentifier, CreateDate datetime, UpdateBy uniqueidentifier, UpdateDate datetime)
GO
Create Table T_Function(Id uniqueidentifier not null primary key, Description nvarchar(100) not null)
GO
Create Table T_Permission(Id uniqueidentifier not null primary key, FunctionId uniqueidentifier not null, UserId uniqueidentifier not null, HasRight int not null)
GO
Create Table T_Colour(Id uniqueidentifier not null primary key, Name nvarchar(100))
GO
