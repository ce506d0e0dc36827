using System;

namespace TMSApp.Helpers
{
    /// <summary>
    /// Flags that EmployeesView shows for a movement.
    /// </summary>
    [Flags]
    public enum EmployeeStatus
    {
        None = 0,
        TimeChanged = 1,
        DistanceFar = 2
    }
}
