using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AuxiliaryFunctions.IO;
using JalbeNix.Serialization.Xml;
using TubeResources;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.NetCounters
{
    /// <summary>A position of an order: one article, printed with one template, in rolls.</summary>
    public interface IOrderPosition
    {
        string ArticleID { get; }
        string ArticleDescription { get; set; }
        int Index { get; }
        /// <summary>The PDF files the position's print is compared against.</summary>
        string[] PdfReference { get; set; }
        /// <summary>The die-cut PDF of the position.</summary>
        string DieCut { get; set; }
        int CurrentRollCount { get; }
        string TemplateName { get; set; }
        List<RollNetCounter> RollCounters { get; }
        /// <summary>Takes the counters of a roll into the position (replacing an earlier count of that roll).</summary>
        void AddRoll(TubeContracts.QLink.IRollTicket roll, bool inspectionOffAsDefect);
    }

    public class OrderPosition : IOrderPosition
    {
        public OrderPosition() { }

        public OrderPosition(int index, string articleID, string templateName)
        {
            Index = index;
            ArticleID = articleID;
            TemplateName = templateName;
        }

        public string ArticleID { get; set; } = string.Empty;
        public string ArticleDescription { get; set; } = string.Empty;
        public int Index { get; set; }
        public string TemplateName { get; set; } = string.Empty;
        public string[] PdfReference { get; set; }
        public string DieCut { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public List<RollNetCounter> RollCounters { get; } = new List<RollNetCounter>();

        /// <summary>The highest roll number of the position.</summary>
        public int CurrentRollCount => RollCounters.Count == 0 ? 0 : RollCounters.Max(r => r.RollNumber);

        public void AddRoll(TubeContracts.QLink.IRollTicket roll, bool inspectionOffAsDefect)
        {
            RollCounters.RemoveAll(r => roll.IsSameRollAs(r.Roll));
            RollCounters.Add(new RollNetCounter(roll) { InspectionOffAsDefect = inspectionOffAsDefect });
        }
    }

    /// <summary>
    /// An order: a folder under the orders path holding one folder per roll. Its positions are
    /// kept in order.xml; its rolls are found by the ticket copies in the roll folders.
    /// </summary>
    public class Order : IOrder
    {
        public const string FileName = "order.xml";

        /// <summary>Raised when an order changes its current position (the order; its CurrentPosition is the new one).</summary>
        public static event Action<IOrder> PositionChanged = o => { };

        private int m_CurrentPositionIndex;

        public Order() { }

        public Order(string orderID)
        {
            OrderID = orderID;
            Directory = Path.Combine(Directories.PathOrders, Files.MakeSafeFileName(orderID, new[] { ' ' }, '_'));
        }

        public string OrderID { get; set; } = string.Empty;
        public string OrderDescription { get; set; } = string.Empty;

        [System.Xml.Serialization.XmlIgnore]
        public string Directory { get; private set; }

        public List<OrderPosition> OrderPositions { get; set; } = new List<OrderPosition>();

        [System.Xml.Serialization.XmlIgnore]
        public OrderNetCounter OrderCounter { get; } = new OrderNetCounter();

        public bool IsNoOrder => OrderID == UserMessages.NO_ORDER;

        /// <summary>No position holds a roll.</summary>
        public bool IsEmpty => OrderPositions.All(p => p.RollCounters.Count == 0);

        /// <summary>The position rolls are added to; a position without article while there is none.</summary>
        public IOrderPosition CurrentPosition =>
            OrderPositions.FirstOrDefault(p => p.Index == m_CurrentPositionIndex) ?? new OrderPosition(0, string.Empty, string.Empty);

        public IEnumerable<RollNetCounter> RollCounters => OrderPositions.SelectMany(p => p.RollCounters).OrderBy(r => r.Roll.CreationTime);

        public IEnumerable<NetCounter> SumAndRollCounters => new NetCounter[] { OrderCounter }.Concat(RollCounters);

        public long TotalNettoLabels => RollCounters.Sum(r => r.NettoLabelCounter);

        public long TotalNettoRepeats => RollCounters.Sum(r => r.NettoRepeatCounter);

        public int GetRollCount(string articleName) => OrderPositions.Where(p => p.ArticleID == articleName).Sum(p => p.RollCounters.Count);

        /// <summary>Makes the position of that article and template the current one, adding it if new.</summary>
        public void AddPosition(string articleName, string templateName)
        {
            if (IsNoOrder)
                return;
            var position = OrderPositions.FirstOrDefault(p => p.ArticleID == articleName && p.TemplateName == templateName);
            if (position == null)
            {
                position = new OrderPosition(OrderPositions.Count + 1, articleName, templateName);
                OrderPositions.Add(position);
            }
            m_CurrentPositionIndex = position.Index;
            PositionChanged(this);
        }

        /// <summary>Adds the counters of a roll to its position.</summary>
        public void AddRoll(TubeContracts.QLink.IRollTicket roll)
        {
            var position = OrderPositions.FirstOrDefault(p => p.Index == roll.OrderPosition);
            if (position == null)
            {
                position = new OrderPosition(roll.OrderPosition, roll.ArticleID, roll.TemplateName) { ArticleDescription = roll.ArticleDescription };
                OrderPositions.Add(position);
            }
            position.RollCounters.RemoveAll(r => roll.IsSameRollAs(r.Roll));
            position.RollCounters.Add(new RollNetCounter(roll));
        }

        public void Reset()
        {
            foreach (var counter in SumAndRollCounters)
                counter.Reset();
        }

        /// <summary>Sums the roll counters and writes the order file.</summary>
        public void Store()
        {
            OrderCounter.Sum(RollCounters);
            if (IsNoOrder)
                return;
            System.IO.Directory.CreateDirectory(Directory);
            CustomXmlSerializer.SerializeToFile(this, Path.Combine(Directory, FileName), 1, "Order");
        }

        /// <summary>
        /// Reads the order of the folder: its order file if there is one, and the rolls from the
        /// ticket copies in its roll folders.
        /// </summary>
        public static Order Restore(DirectoryInfo directory)
        {
            var order = CustomXmlDeserializer.DeserializeFromFileOrNull<Order>(directory.FullName, FileName, 1) ?? new Order { OrderID = directory.Name };
            order.Directory = directory.FullName;
            foreach (var file in directory.GetDirectories().SelectMany(d => d.GetFiles("*" + RollTicket.FileExtension)))
            {
                var roll = RollTicketExtensions.LoadTicket(file.FullName);
                if (roll != null)
                    order.AddRoll(roll);
            }
            order.m_CurrentPositionIndex = order.OrderPositions.Count == 0 ? 0 : order.OrderPositions.Max(p => p.Index);
            order.OrderCounter.Sum(order.RollCounters);
            return order;
        }

        public void UpdateRollCounters(int activeLanes, bool InspectionOffAsDefect)
        {
            foreach (var roll in RollCounters)
            {
                roll.UpdateInspectionCounters(activeLanes, InspectionOffAsDefect);
                roll.UpdateNettoCounters(activeLanes);
            }
        }

        /// <summary>Takes the current counts of the ticket into the counter of its roll (AddRoll replaces it).</summary>
        public void UpdateRollCounters(TubeContracts.QLink.IRollTicket ticket) => AddRoll(ticket);

        public void UpdateRollCounters(int activeLanes)
        {
            foreach (var roll in RollCounters)
            {
                roll.UpdateInspectionCounters(activeLanes, null);
                roll.UpdateNettoCounters(activeLanes);
            }
        }

        /// <summary>Hands the live counters to the counters of the roll in production.</summary>
        public void UpdateWorkflowCounters(WebNetCountersSupport workflowCounters)
        {
            RollCounters.LastOrDefault(r => r.Roll.State == RollState.InProduction)?.UpdateWorkflowCounters(workflowCounters);
        }

        public override string ToString() => OrderID;
    }
}
