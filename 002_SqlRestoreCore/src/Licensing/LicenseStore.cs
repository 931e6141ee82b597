namespace SqlRestore.Core.Licensing;
