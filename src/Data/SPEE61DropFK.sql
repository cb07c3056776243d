USE SecurePerfect
GO
IF Exists (select * from sysobjects where xtype = 'F' and name = 'FK_Badge_Employee') ALTER TABLE [dbo].[Badge] DROP CONSTRAINT [FK_Badge_Employee]
GO
IF Exists (select * from sysobjects where xtype = 'F' and name = 'FK_Employee_Department') ALTER TABLE [dbo].[Employee] DROP CONSTRAINT [FK_Employee_Department]
GO
