/*
 * Holds the state every credential shares: a name, a generated GUID string used as its ID, a sort
 * order and a read-only flag. Credentials sort by Order alone.
 */
using System;

namespace ValteMex.Net.CredentialLibrary
{
    public abstract class CredentialBase : IComparable<ICredential>
    {
        protected string _name = "";
        /// <summary>
        /// Each new instance gets a fresh GUID string, which lasts until ID is set or
        /// DeserializeFromXML reads an ID attribute.
        /// </summary>
        protected string _guid = System.Guid.NewGuid().ToString();
        protected int _order;
        protected bool _readOnly = true;

        #region Properties

        public virtual bool ReadOnly
        {
            get { return _readOnly; }
            set { _readOnly = value; }
        }


        public virtual string ID
        {
            get { return _guid; }
            set { _guid = value; }
        }


        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        #endregion

        #region IComparable<ICredential> Members

        public virtual int Order
        {
            get { return _order; }
            set { _order = value; }
        }

        /// <summary>
        /// Only Order is compared, so two credentials with equal Order return 0 whatever their
        /// names or types; a null other throws rather than sorting first.
        /// </summary>
        public virtual int CompareTo(ICredential other)
        {
            if (other == null)
                throw new ArgumentNullException("other is null");

            if (Order > other.Order) return 1;
            if (Order < other.Order) return -1;
            return 0;
        }

        #endregion

    }
}
