/*
 * Builds the article part of a connect message from a roll ticket's repeat layout and, when one is
 * given, an order position's PDF data; the ticket is required and the position is optional.
 */
using JalbeNix.ServiceRegistry;
using TubeContracts.QLink;
using TubeSystem.Workflow.NetCounters;

namespace Brilato.Core.Services.QLinkConnect
{
    public class ConnectArticle : ConnectArticleBase
    {
        public ConnectArticle(IRollTicket ticket, IOrderPosition pos)
        {
            if (ticket == null)
                throw new System.ArgumentNullException("ticket");

            this.ArticleID = ticket.ArticleID;
            this.ArticleDescription = ticket.ArticleDescription;

            // One entry per lane holding that lane's width in mm, so a lane count of 3 gives a
            // three-element array filled from WebLanes[0] to WebLanes[2].
            this.Lanes = new double[ticket.RepeatConfig.LaneCount];
            for (int i = 0; i < this.Lanes.Length; i++)
            {
                this.Lanes[i] = ticket.RepeatConfig.WebLanes[i].WidthMM;
            }
            // Offset and web width are set only when there is at least one lane, because the
            // offset is the first lane's left edge.
            if (ticket.RepeatConfig.LaneCount > 0)
            {
                this.LaneOffset = ticket.RepeatConfig.WebLanes[0].LeftMM;
                this.WebWidth = ticket.RepeatConfig.WebWidthMM;
            }
            this.RepeatHeight = ticket.RepeatConfig.RepeatHeightMM;
            this.RepeatWidth = ticket.RepeatConfig.RepeatWidthMM;
            this.ImagesPerLane = ticket.RepeatConfig.ImagesPerLane;

            if (pos != null)
            {
                this.PdfReferences = pos.PdfReference;
                this.PdfDiecut = pos.DieCut;
            }
            else
            {
                // Without a position the references hold one empty entry and the die cut is left
                // unassigned.
                this.PdfReferences = new string[] { string.Empty };
            }
        }
    }
}
