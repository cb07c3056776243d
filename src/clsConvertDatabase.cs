namespace SPCreateDB
{
    // The database conversion belongs to another part of the program; replication only holds a reference to it.
    public class clsConvertDatabase
    {
    }
}
