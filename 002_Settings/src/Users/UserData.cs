/*
 * User profile: identity, company, rights flags, route lists, contacts, company location,
 * settings, per-name rights and an authentication flag.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PolarisApi
{
    public class UserData
    {
        public int UserID;
        public string Username;

        public string Database;

        public string FirstName;
        public string LastName;
        public string Company;

        public bool RouteRights;
        public bool RespondRights;
        public bool AdminRights;
        public bool RoutesAssigned;

        public string Application;

        /// <summary>
        /// Unlike the response classes, these lists and dictionaries have no initializer and stay
        /// null until assigned.
        /// </summary>
        public List<string> Routes;
        public List<string> AssignedRoutes;
        public List<Contact> Contacts;
        public bool IsAuthenticated;
        public Location CompanyLocation;

        public Dictionary<string, string> Settings;
        public Dictionary<string, bool> Rights;
        /// <summary>
        /// Serializers that honor NonSerialized skip this field; UAT below is not marked and is not
        /// excluded this way.
        /// </summary>
        [NonSerialized]
        public string IPAddress;
        public string UAT;

        public UserData()
        {

        }
    }

    /// <summary>
    /// Contact details for one person: name, phone, cell, text and email strings.
    /// </summary>
    public class Contact
    {
        public string Name;
        public string Phone;
        public string Cell;
        public string Text;
        public string Email;
    }

    public class Location
    {
        public string Address;
        public string City;
        public string State;
        public string Zip;
    }
}
