/*
 * DotLiquid drop holding one licence file state entry as display text. DropFactory fills every
 * property, and ExceptionText is null when the entry has no exception.
 */
using DotLiquid;

namespace NormeVex.WebServer.Drops
{
    public class LicFileStateContainerDrop
       : Drop
    {
        #region LiquidProperties

        public string CreatedTimestamp { get; internal set; }

        public string ExceptionText { get; internal set; }

        public string Id { get; internal set; }

        public string Source { get; internal set; }

        public string State { get; internal set; }

        #endregion LiquidProperties
    }
}
