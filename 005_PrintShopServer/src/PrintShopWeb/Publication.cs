using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PrintShopServer.PrintShopWeb
{
	/// <summary>
	/// AutoDual exposes this class's members to COM clients through a dual interface.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class Publication
	{
		#region members

		private string m_name;

		private List<Template> m_templates = new List<Template>();
		#endregion

		#region Properties

		public string Name
		{
			get { return m_name; }
		}
		#endregion

		#region methods

		/// <summary>
		/// An unnamed publication gets the empty string as its name, not null.
		/// </summary>
		public Publication()
			: this(string.Empty)
		{
		}

		public Publication(string name)
		{
			Create(name);
		}

		/// <summary>
		/// Only replaces the name; the template list is left as it is.
		/// </summary>
		public void Create(string name)
		{
			m_name = name;
		}

		public Template[] GetTemplates()
		{
			// Returns a copy, so changes to the array do not affect the publication.
			return m_templates.ToArray();
		}

		public Template this[int index]
		{
			// Throws ArgumentOutOfRangeException when index is outside 0 to Count - 1.
			get { return m_templates[index]; }
		}

		/// <summary>
		/// Adds a new template to the Publication's template list
		/// </summary>
		/// <param name="template">The Template which must be added to this Publication's template list</param>
		/// <returns>True on success, false if the template already exists in this list</returns>
		public bool Add(Template template)
		{
			// Duplicates are detected with Template's Equals, so the same instance is never added
			// twice.
			if (!m_templates.Contains(template))
			{
				m_templates.Add(template);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Removes a given template from this Publication's template list
		/// </summary>
		/// <param name="template">The Template which must be removed from this Publication's template list</param>
		/// <returns>True on success, false if the template doesn't exist in this list</returns>
		public bool Remove(Template template)
		{
			return m_templates.Remove(template);
		}

		/// <summary>
		/// Removes all templates from this Publication's template list
		/// </summary>
		public void Clear()
		{
			m_templates.Clear();
		}

		/// <summary>
		/// Retrieve the amount of templates available to this publication
		/// </summary>
		/// <returns>Amount of Templates available to this publication</returns>
		public int Count
		{
			get { return m_templates.Count; }
		}
		#endregion
	}
}
