namespace TubeScan
{
    partial class TubeScanMain
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.button_Inspection = new System.Windows.Forms.Button();
            this.butReference = new System.Windows.Forms.Button();
            this.butLiveView = new System.Windows.Forms.Button();
            this.button_Jobs = new System.Windows.Forms.Button();
            this.button_TotalRepeats = new System.Windows.Forms.Button();
            this.button_WorkflowLabels = new System.Windows.Forms.Button();
            this.butSetup = new System.Windows.Forms.Button();
            this.btnTableRewinderControl = new System.Windows.Forms.Button();
            this.lblRepeatLength = new System.Windows.Forms.Label();
            this.butSetRepeatLength = new System.Windows.Forms.Button();
            this.butRepeatLengthUnitSelect = new System.Windows.Forms.Button();
            this.butSetNoOfLanes = new System.Windows.Forms.Button();
            this.butImagesPerLane = new System.Windows.Forms.Button();
            this.lbxImagesPerLane = new System.Windows.Forms.ListBox();
            this.lblSpeedText = new System.Windows.Forms.Label();
            this.lblSpeed = new System.Windows.Forms.Label();
            this.lblDefectsInQueue = new System.Windows.Forms.Label();
            this.panel_LaneButtonsExtended = new System.Windows.Forms.Panel();
            this.panel_RepeatZone = new System.Windows.Forms.Panel();
            this.pictureBox_ReferenceImage = new System.Windows.Forms.PictureBox();
            this.pictureBox_ReferenceImageOverlay = new System.Windows.Forms.PictureBox();
            this.nqShapeManager1 = new Brilato.Core.nqShapeManager();
            this.panel_RegistrationSampleZone = new System.Windows.Forms.Panel();
            this.panel_HistogramZone = new System.Windows.Forms.Panel();
            this.panelCameraErrorsIDS = new System.Windows.Forms.Panel();
            this.panelCameraErrorsVision = new System.Windows.Forms.Panel();
            this.pictureBoxStripeCameraErrorsVision = new System.Windows.Forms.PictureBox();
            this.labelStripeCameraErrorsVision = new System.Windows.Forms.Label();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.ActivityStatusLabel = new System.Windows.Forms.Label();
            this.GuiUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.panel_LaneButtonsExtended.SuspendLayout();
            this.panel_RepeatZone.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_ReferenceImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_ReferenceImageOverlay)).BeginInit();
            this.panel_RegistrationSampleZone.SuspendLayout();
            this.panel_HistogramZone.SuspendLayout();
            this.panelCameraErrorsIDS.SuspendLayout();
            this.panelCameraErrorsVision.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxStripeCameraErrorsVision)).BeginInit();
            this.SuspendLayout();
            // 
            // button_Inspection
            // 
            this.button_Inspection.Location = new System.Drawing.Point(10, 10);
            this.button_Inspection.Name = "button_Inspection";
            this.button_Inspection.Size = new System.Drawing.Size(100, 80);
            this.button_Inspection.Text = "Inspection";
            this.button_Inspection.Click += new System.EventHandler(this.button_Inspection_Click);
            // 
            // butReference
            // 
            this.butReference.Location = new System.Drawing.Point(120, 10);
            this.butReference.Name = "butReference";
            this.butReference.Size = new System.Drawing.Size(100, 80);
            this.butReference.Text = "Reference";
            this.butReference.MouseUp += new System.Windows.Forms.MouseEventHandler(this.butReference_MouseUp);
            // 
            // butLiveView
            // 
            this.butLiveView.Location = new System.Drawing.Point(230, 10);
            this.butLiveView.Name = "butLiveView";
            this.butLiveView.Size = new System.Drawing.Size(100, 80);
            this.butLiveView.Text = "Live view";
            this.butLiveView.Click += new System.EventHandler(this.butLiveView_Click);
            // 
            // button_Jobs
            // 
            this.button_Jobs.Location = new System.Drawing.Point(340, 10);
            this.button_Jobs.Name = "button_Jobs";
            this.button_Jobs.Size = new System.Drawing.Size(100, 80);
            this.button_Jobs.Text = "Jobs";
            // 
            // button_TotalRepeats
            // 
            this.button_TotalRepeats.Location = new System.Drawing.Point(450, 10);
            this.button_TotalRepeats.Name = "button_TotalRepeats";
            this.button_TotalRepeats.Size = new System.Drawing.Size(100, 80);
            this.button_TotalRepeats.Text = "0";
            this.button_TotalRepeats.Click += new System.EventHandler(this.button_TotalRepeats_Click);
            // 
            // button_WorkflowLabels
            // 
            this.button_WorkflowLabels.Location = new System.Drawing.Point(560, 10);
            this.button_WorkflowLabels.Name = "button_WorkflowLabels";
            this.button_WorkflowLabels.Size = new System.Drawing.Size(100, 80);
            this.button_WorkflowLabels.Text = "0";
            // 
            // butSetup
            // 
            this.butSetup.Location = new System.Drawing.Point(670, 10);
            this.butSetup.Name = "butSetup";
            this.butSetup.Size = new System.Drawing.Size(100, 80);
            this.butSetup.Text = "Setup";
            this.butSetup.Click += new System.EventHandler(this.butSetup_Click);
            // 
            // btnTableRewinderControl
            // 
            this.btnTableRewinderControl.Location = new System.Drawing.Point(780, 10);
            this.btnTableRewinderControl.Name = "btnTableRewinderControl";
            this.btnTableRewinderControl.Size = new System.Drawing.Size(80, 80);
            this.btnTableRewinderControl.Text = "";
            this.btnTableRewinderControl.Click += new System.EventHandler(this.btnTableRewinderControl_Click);
            // 
            // lblRepeatLength
            // 
            this.lblRepeatLength.Location = new System.Drawing.Point(10, 100);
            this.lblRepeatLength.Name = "lblRepeatLength";
            this.lblRepeatLength.Size = new System.Drawing.Size(150, 20);
            this.lblRepeatLength.Text = "Repeat length";
            // 
            // butSetRepeatLength
            // 
            this.butSetRepeatLength.Location = new System.Drawing.Point(10, 120);
            this.butSetRepeatLength.Name = "butSetRepeatLength";
            this.butSetRepeatLength.Size = new System.Drawing.Size(100, 50);
            this.butSetRepeatLength.Text = "";
            this.butSetRepeatLength.Click += new System.EventHandler(this.butSetRepeatLength_Click);
            // 
            // butRepeatLengthUnitSelect
            // 
            this.butRepeatLengthUnitSelect.Location = new System.Drawing.Point(115, 120);
            this.butRepeatLengthUnitSelect.Name = "butRepeatLengthUnitSelect";
            this.butRepeatLengthUnitSelect.Size = new System.Drawing.Size(45, 50);
            this.butRepeatLengthUnitSelect.Text = "mm";
            this.butRepeatLengthUnitSelect.Click += new System.EventHandler(this.butRepeatLengthUnitSelect_Click);
            // 
            // butSetNoOfLanes
            // 
            this.butSetNoOfLanes.Location = new System.Drawing.Point(170, 120);
            this.butSetNoOfLanes.Name = "butSetNoOfLanes";
            this.butSetNoOfLanes.Size = new System.Drawing.Size(100, 50);
            this.butSetNoOfLanes.Text = "Lanes";
            this.butSetNoOfLanes.Click += new System.EventHandler(this.butSetNoOfLanes_Click);
            // 
            // butImagesPerLane
            // 
            this.butImagesPerLane.Location = new System.Drawing.Point(280, 120);
            this.butImagesPerLane.Name = "butImagesPerLane";
            this.butImagesPerLane.Size = new System.Drawing.Size(100, 50);
            this.butImagesPerLane.Text = "1";
            // 
            // lbxImagesPerLane
            // 
            this.lbxImagesPerLane.Visible = false;
            this.lbxImagesPerLane.Location = new System.Drawing.Point(280, 175);
            this.lbxImagesPerLane.Name = "lbxImagesPerLane";
            this.lbxImagesPerLane.Size = new System.Drawing.Size(100, 60);
            // 
            // lblSpeedText
            // 
            this.lblSpeedText.Location = new System.Drawing.Point(390, 100);
            this.lblSpeedText.Name = "lblSpeedText";
            this.lblSpeedText.Size = new System.Drawing.Size(100, 20);
            this.lblSpeedText.Text = "m/min";
            // 
            // lblSpeed
            // 
            this.lblSpeed.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblSpeed.Location = new System.Drawing.Point(390, 120);
            this.lblSpeed.Name = "lblSpeed";
            this.lblSpeed.Size = new System.Drawing.Size(100, 50);
            this.lblSpeed.Text = "0";
            // 
            // lblDefectsInQueue
            // 
            this.lblDefectsInQueue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblDefectsInQueue.Location = new System.Drawing.Point(500, 100);
            this.lblDefectsInQueue.Name = "lblDefectsInQueue";
            this.lblDefectsInQueue.Size = new System.Drawing.Size(100, 20);
            this.lblDefectsInQueue.Text = "0";
            // 
            // panel_LaneButtonsExtended
            // 
            this.panel_LaneButtonsExtended.Location = new System.Drawing.Point(10, 240);
            this.panel_LaneButtonsExtended.Name = "panel_LaneButtonsExtended";
            this.panel_LaneButtonsExtended.Size = new System.Drawing.Size(860, 40);
            // 
            // panel_RepeatZone
            // 
            this.panel_RepeatZone.Controls.Add(this.pictureBox_ReferenceImage);
            this.panel_RepeatZone.Location = new System.Drawing.Point(10, 290);
            this.panel_RepeatZone.Name = "panel_RepeatZone";
            this.panel_RepeatZone.Size = new System.Drawing.Size(860, 300);
            // 
            // pictureBox_ReferenceImage
            // 
            this.pictureBox_ReferenceImage.Controls.Add(this.pictureBox_ReferenceImageOverlay);
            this.pictureBox_ReferenceImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox_ReferenceImage.Location = new System.Drawing.Point(0, 0);
            this.pictureBox_ReferenceImage.Name = "pictureBox_ReferenceImage";
            this.pictureBox_ReferenceImage.Size = new System.Drawing.Size(860, 300);
            // 
            // pictureBox_ReferenceImageOverlay
            // 
            this.pictureBox_ReferenceImageOverlay.Controls.Add(this.nqShapeManager1);
            this.pictureBox_ReferenceImageOverlay.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox_ReferenceImageOverlay.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox_ReferenceImageOverlay.Location = new System.Drawing.Point(0, 0);
            this.pictureBox_ReferenceImageOverlay.Name = "pictureBox_ReferenceImageOverlay";
            this.pictureBox_ReferenceImageOverlay.Size = new System.Drawing.Size(860, 300);
            // 
            // nqShapeManager1
            // 
            this.nqShapeManager1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nqShapeManager1.Location = new System.Drawing.Point(0, 0);
            this.nqShapeManager1.Name = "nqShapeManager1";
            this.nqShapeManager1.Size = new System.Drawing.Size(860, 300);
            // 
            // panel_RegistrationSampleZone
            // 
            this.panel_RegistrationSampleZone.Location = new System.Drawing.Point(10, 600);
            this.panel_RegistrationSampleZone.Name = "panel_RegistrationSampleZone";
            this.panel_RegistrationSampleZone.Size = new System.Drawing.Size(420, 60);
            // 
            // panel_HistogramZone
            // 
            this.panel_HistogramZone.Location = new System.Drawing.Point(440, 600);
            this.panel_HistogramZone.Name = "panel_HistogramZone";
            this.panel_HistogramZone.Size = new System.Drawing.Size(430, 60);
            // 
            // panelCameraErrorsIDS
            // 
            this.panelCameraErrorsIDS.Visible = false;
            this.panelCameraErrorsIDS.Location = new System.Drawing.Point(10, 670);
            this.panelCameraErrorsIDS.Name = "panelCameraErrorsIDS";
            this.panelCameraErrorsIDS.Size = new System.Drawing.Size(420, 30);
            // 
            // panelCameraErrorsVision
            // 
            this.panelCameraErrorsVision.Controls.Add(this.pictureBoxStripeCameraErrorsVision);
            this.panelCameraErrorsVision.Controls.Add(this.labelStripeCameraErrorsVision);
            this.panelCameraErrorsVision.Visible = false;
            this.panelCameraErrorsVision.Location = new System.Drawing.Point(440, 670);
            this.panelCameraErrorsVision.Name = "panelCameraErrorsVision";
            this.panelCameraErrorsVision.Size = new System.Drawing.Size(430, 30);
            // 
            // pictureBoxStripeCameraErrorsVision
            // 
            this.pictureBoxStripeCameraErrorsVision.Location = new System.Drawing.Point(0, 7);
            this.pictureBoxStripeCameraErrorsVision.Name = "pictureBoxStripeCameraErrorsVision";
            this.pictureBoxStripeCameraErrorsVision.Size = new System.Drawing.Size(16, 16);
            // 
            // labelStripeCameraErrorsVision
            // 
            this.labelStripeCameraErrorsVision.Location = new System.Drawing.Point(20, 5);
            this.labelStripeCameraErrorsVision.Name = "labelStripeCameraErrorsVision";
            this.labelStripeCameraErrorsVision.Size = new System.Drawing.Size(400, 20);
            this.labelStripeCameraErrorsVision.Text = "";
            // 
            // StatusLabel
            // 
            this.StatusLabel.Location = new System.Drawing.Point(10, 710);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(860, 20);
            this.StatusLabel.Text = "";
            // 
            // ActivityStatusLabel
            // 
            this.ActivityStatusLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.ActivityStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.ActivityStatusLabel.Visible = false;
            this.ActivityStatusLabel.Location = new System.Drawing.Point(300, 400);
            this.ActivityStatusLabel.Name = "ActivityStatusLabel";
            this.ActivityStatusLabel.Size = new System.Drawing.Size(280, 40);
            this.ActivityStatusLabel.Text = "";
            // 
            // GuiUpdateTimer
            // 
            this.GuiUpdateTimer.Interval = 200;
            this.GuiUpdateTimer.Tick += new System.EventHandler(this.GuiUpdateTimer_Tick);
            // 
            // TubeScanMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(880, 740);
            this.Controls.Add(this.ActivityStatusLabel);
            this.Controls.Add(this.button_Inspection);
            this.Controls.Add(this.butReference);
            this.Controls.Add(this.butLiveView);
            this.Controls.Add(this.button_Jobs);
            this.Controls.Add(this.button_TotalRepeats);
            this.Controls.Add(this.button_WorkflowLabels);
            this.Controls.Add(this.butSetup);
            this.Controls.Add(this.btnTableRewinderControl);
            this.Controls.Add(this.lblRepeatLength);
            this.Controls.Add(this.butSetRepeatLength);
            this.Controls.Add(this.butRepeatLengthUnitSelect);
            this.Controls.Add(this.butSetNoOfLanes);
            this.Controls.Add(this.butImagesPerLane);
            this.Controls.Add(this.lbxImagesPerLane);
            this.Controls.Add(this.lblSpeedText);
            this.Controls.Add(this.lblSpeed);
            this.Controls.Add(this.lblDefectsInQueue);
            this.Controls.Add(this.panel_LaneButtonsExtended);
            this.Controls.Add(this.panel_RepeatZone);
            this.Controls.Add(this.panel_RegistrationSampleZone);
            this.Controls.Add(this.panel_HistogramZone);
            this.Controls.Add(this.panelCameraErrorsIDS);
            this.Controls.Add(this.panelCameraErrorsVision);
            this.Controls.Add(this.StatusLabel);
            this.Name = "TubeScanMain";
            this.Text = "TubeScan";
            this.Activated += new System.EventHandler(this.TubeScanMain_Activated);
            this.Load += new System.EventHandler(this.TubeScanMain_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TubeScanMain_FormClosing);
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.TubeScanMain_Layout);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxStripeCameraErrorsVision)).EndInit();
            this.panelCameraErrorsVision.ResumeLayout(false);
            this.panelCameraErrorsIDS.ResumeLayout(false);
            this.panel_HistogramZone.ResumeLayout(false);
            this.panel_RegistrationSampleZone.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_ReferenceImageOverlay)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_ReferenceImage)).EndInit();
            this.panel_RepeatZone.ResumeLayout(false);
            this.panel_LaneButtonsExtended.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Button button_Inspection;
        private System.Windows.Forms.Button butReference;
        private System.Windows.Forms.Button butLiveView;
        private System.Windows.Forms.Button button_Jobs;
        private System.Windows.Forms.Button button_TotalRepeats;
        private System.Windows.Forms.Button button_WorkflowLabels;
        private System.Windows.Forms.Button butSetup;
        private System.Windows.Forms.Button btnTableRewinderControl;
        private System.Windows.Forms.Label lblRepeatLength;
        private System.Windows.Forms.Button butSetRepeatLength;
        private System.Windows.Forms.Button butRepeatLengthUnitSelect;
        internal System.Windows.Forms.Button butSetNoOfLanes;
        private System.Windows.Forms.Button butImagesPerLane;
        private System.Windows.Forms.ListBox lbxImagesPerLane;
        private System.Windows.Forms.Label lblSpeedText;
        private System.Windows.Forms.Label lblSpeed;
        private System.Windows.Forms.Label lblDefectsInQueue;
        private System.Windows.Forms.Panel panel_LaneButtonsExtended;
        private System.Windows.Forms.Panel panel_RepeatZone;
        private System.Windows.Forms.PictureBox pictureBox_ReferenceImage;
        private System.Windows.Forms.PictureBox pictureBox_ReferenceImageOverlay;
        private Brilato.Core.nqShapeManager nqShapeManager1;
        private System.Windows.Forms.Panel panel_RegistrationSampleZone;
        private System.Windows.Forms.Panel panel_HistogramZone;
        private System.Windows.Forms.Panel panelCameraErrorsIDS;
        private System.Windows.Forms.Panel panelCameraErrorsVision;
        private System.Windows.Forms.PictureBox pictureBoxStripeCameraErrorsVision;
        private System.Windows.Forms.Label labelStripeCameraErrorsVision;
        internal System.Windows.Forms.Label StatusLabel;
        internal System.Windows.Forms.Label ActivityStatusLabel;
        private System.Windows.Forms.Timer GuiUpdateTimer;
    }
}
