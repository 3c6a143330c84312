/*
 * Keeps a company name and an ordered list of publications without duplicates, and exposes both to
 * COM through an auto-dual class interface; both constructors set the name through Create.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PrintShopServer.PrintShopWeb
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Company
    {
        private List<Publication> m_publications = new List<Publication>();
        private string m_name;

        /// <summary>
        /// Gets a company.
        /// </summary>
        /// <param name="name">Name of the company owner or the business the publication is bublished by.</param>
        public string Name {get{return m_name;}}
        /// <summary>
        /// Gives an empty name rather than null.
        /// </summary>
        public Company() : this(string.Empty) { }   

        public Company(string name)
        {
            Create(name);
        }

        public void Create(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// ToArray returns a new array, so changing it leaves the stored list unchanged.
        /// </summary>
        public Publication[] GetPublications()
        {
            return m_publications.ToArray();
        }

        public Publication this[int index]
        {
            // An index outside 0 to Count-1 makes the list throw ArgumentOutOfRangeException.
            get { return m_publications[index]; }
        }

        public bool Add(Publication publication)
        {
            // Contains compares with Publication's Equals, so adding a publication already present
            // returns false and leaves the list unchanged.
            if (!m_publications.Contains(publication))
            {
                m_publications.Add(publication);
                return true;
            }
            return false;
        }

        public bool Remove(Publication publication)
        {
            // Returns false when the publication is absent.
            return m_publications.Remove(publication);
        }

        public void Clear()
        {
            m_publications.Clear();
        }

        public int Count { get { return m_publications.Count; } }
    }
}
