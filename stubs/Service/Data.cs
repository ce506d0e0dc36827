using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using TMSApp.Droid.TMSAppWebService;

namespace TMSApp.Service
{
    /// <summary>What the stand-in starts from (the data file), and the movements it keeps in memory.</summary>
    public class Data
    {
        public Dictionary<string, string> Versions = new Dictionary<string, string>();
        public List<Customer> Customers = new List<Customer>();
        public List<Employee> Employees = new List<Employee>();
        public List<LocationData> Sites = new List<LocationData>();
        public List<RemarksList> Remarks = new List<RemarksList>();
        public List<Movement> Movements = new List<Movement>();
        public Dictionary<string, string> DayRemarks = new Dictionary<string, string>();

        public static Data Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var data = new Data();
            foreach (var version in root.Element("versions").Attributes())
                data.Versions[version.Name.LocalName] = version.Value;
            var settings = Settings(root);
            foreach (var customer in root.Elements("customer"))
                data.Customers.Add(new Customer
                {
                    Id = (string)customer.Attribute("id"),
                    AuthMethod = (string)customer.Attribute("auth") ?? "",
                    SignedIn = (string)customer.Attribute("signedIn"),
                    Sso = customer.Elements("sso").Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value),
                    Settings = settings.Concat(Settings(customer)).GroupBy(s => s.Key).ToDictionary(g => g.Key, g => g.Last().Value)
                });
            foreach (var site in root.Elements("site"))
                data.Sites.Add(new LocationData
                {
                    id = (int)site.Attribute("id"),
                    name = (string)site.Attribute("name"),
                    clat = decimal.Parse((string)site.Attribute("lat"), CultureInfo.InvariantCulture),
                    clong = decimal.Parse((string)site.Attribute("long"), CultureInfo.InvariantCulture),
                    addressOne = (string)site.Attribute("addressOne"),
                    addressTwo = (string)site.Attribute("addressTwo")
                });
            foreach (var remark in root.Elements("remark"))
                data.Remarks.Add(new RemarksList { Code = (string)remark.Attribute("code"), DESCSHORT = (string)remark.Attribute("description") });
            foreach (var employee in root.Elements("employee"))
                data.Employees.Add(new Employee
                {
                    Id = (int)employee.Attribute("id"),
                    Name = (string)employee.Attribute("name"),
                    Nric = (string)employee.Attribute("nric"),
                    Code = (string)employee.Attribute("code"),
                    Sites = ((string)employee.Attribute("sites") ?? "").Split(',').Where(s => s != "").Select(int.Parse).ToList(),
                    User = (string)employee.Attribute("user"),
                    Password = (string)employee.Attribute("password") ?? "",
                    Role = (string)employee.Attribute("role") ?? "",
                    Email = (string)employee.Attribute("email"),
                    Mobile = (string)employee.Attribute("mobile"),
                    AuthenticatorKey = (string)employee.Attribute("authenticatorKey")
                });
            return data;
        }

        /// <summary>Settings keyed by module and name, both regardless of case ("" is no module).</summary>
        static Dictionary<string, string> Settings(XElement parent) => parent.Elements("setting").ToDictionary(
            s => (((string)s.Attribute("module") ?? "") + "/" + (string)s.Attribute("name")).ToLowerInvariant(), s => (string)s.Attribute("value"));
    }

    public class Customer
    {
        public string Id, AuthMethod, SignedIn;
        public Dictionary<string, string> Sso, Settings;
    }

    public class Employee
    {
        public int Id;
        public string Name, Nric, Code, User, Password, Role, Email, Mobile, AuthenticatorKey;
        public List<int> Sites;

        public byte[] PasswordHash => SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Password));
    }

    public class Movement
    {
        public int Id, WorkerId, SupervisorId, LocationId;
        public DateTime ClockTime, ActualTime;
        public decimal Clat, Clong;
        public float DistanceInMeters;
        public string Comment;
        public byte[] Photo;
        public MovementTypeEnum Type;
        public bool Approved, Mass;
    }
}
