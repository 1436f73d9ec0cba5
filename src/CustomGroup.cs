namespace PF520USBApp
{
    using System.Collections.Generic;

    /// <summary>
    /// Instance of a single PowerFlex custom group.
    /// </summary>
    public class CustomGroup
    {
        #region Properties

        /// <summary>
        /// Gets or sets the name of the custom group.
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Gets the list of parameters in the custom group.
        /// </summary>
        public IList<ushort> Parameters { get; private set; }

        #endregion

        /// <summary>
        /// This is just for the de-serializer. This should never be used. A parameterless constructor
        /// is needed to to de-serializing
        /// </summary>
        public CustomGroup()
        {
            // Parameters has a private setter, so the deserializer can only fill this list, not
            // replace it.
            this.Parameters = new List<ushort>();
        }

        /// <summary>
        /// Initializes a new instance of the CustomGroup class.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parameters"></param>
        public CustomGroup(string name, IList<ushort> parameters)
        {
            // The caller's list is kept as given, not copied; later changes to it show here, and
            // null stays null.
            this.Parameters = parameters;
            this.GroupName = name;
        }
    }
}
