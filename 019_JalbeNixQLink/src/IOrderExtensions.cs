/*
 * Adds an extension that finds an order's position by its article ID.
 */
using System;
using System.Linq;
using TubeSystem.Workflow;

namespace JalbeNix.QLink
{
    public static class IOrderExtensions
    {
        public static TubeSystem.Workflow.NetCounters.IOrderPosition FindOrderPosition(this TubeSystem.Workflow.NetCounters.IOrder me, String articleID)
        {
            // Both IDs are lower-cased with the invariant culture, so "AB1" matches "ab1". Returns
            // null when nothing matches.
            return me.OrderPositions.FirstOrDefault(
                    p => p.ArticleID.ToLowerInvariant().Equals(articleID.ToLowerInvariant()));
            
        }
    }
}
