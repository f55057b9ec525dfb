/*
 * Shows the PDFs waiting in the digitalization input folder, checks each one against the office's
 * REFERENCE configuration, and lets the user keep or discard files before signing. The constructor
 * reads the shared application properties and runs InitializeVariable, which sets the size limits,
 * input folder and expected capture software. It then reads the user's role into ModeDC and, if
 * every check passed (Status_MD), calls ShowGrid to fill dt_dgv using CheckConfigDigit. Grid
 * clicks toggle rows and rebuild dt_dgv. buAcceptOmit_Click moves rejected files, logs them, and
 * may insert a WAIT configuration row that later runs see through InitializeVariable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.IO;
using System.Data;
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.Configuration;
namespace appDC
{
    public partial class Page_PreDisplay : Page
    {
        /// <summary>
        /// Number of leading entries in Str_Param and Obj_Param that belong to the query being
        /// sent; each query sets it again before its call.
        /// </summary>
        public int Cant_Param;
        /// <summary>
        /// Parameter names and values that every query in this page shares. They are overwritten
        /// from index 0 per query, so only the first Cant_Param slots carry meaning for the current
        /// call.
        /// </summary>
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        public string strDB;
        public DataSet dsDB;
        public cmDB_app cmd;
        public string connStr_root;
        public int Total_PDF;
        public string acpCompanyCode;
        public string acpOfficeCode;
        public string pSiteFTPaddress;
        public string pSiteFTPpath;
        public string pSiteFTPuser;
        public string pSiteFTPpassword;
        public string acpSiteURL;
        public string acpConnStr;
        public string acpVersion;
        public DataTable dt_dgv;
        public string ResourceShare;
        public string SoftwareCapture;
        public string sizePDF;
        /// <summary>
        /// Accepted page width and height bounds, each 3% either side of the configured size.
        /// ShowGrid swaps the width and height pairs when the orientation is H.
        /// </summary>
        public int sizeLimSupAncho;
        public int sizeLimInfAncho;
        public int sizeLimSupLargo;
        public int sizeLimInfLargo;
        /// <summary>
        /// True once a REFERENCE configuration row was found for this company and office.
        /// </summary>
        public bool ConfigExist;
        public object[] set_Document;
        public bool ExistBadFile;
        /// <summary>
        /// Gate for each setup stage. Any failed stage sets it false, so later stages and ShowGrid
        /// are skipped.
        /// </summary>
        public bool Status_MD;
        /// <summary>
        /// "SIGNCATALOG" for the certifier role, "QCONTROL" for the quality control role, otherwise
        /// left null, in which case buContinue_Click does nothing.
        /// </summary>
        public string ModeDC;
        /// <summary>
        /// Both flags are set true together when a WAIT row exists. Status_WAIT decides whether
        /// buAcceptOmit_Click inserts a new WAIT row, and Flag_Control_First decides which accept
        /// buttons are offered.
        /// </summary>
        public bool Status_WAIT;
        public bool Flag_Control_First;
        public bool CargaDDL;
        public string mdWayToKeywords;
        public string mdOrientation;
        /// <summary>
        /// Set by CheckConfigDigit when any page size falls outside the bounds; ShowGrid then warns
        /// once after all files are checked.
        /// </summary>
        public bool landscape;

        /// <summary>
        /// Order matters here: InitializeVariable must run before ShowGrid, because it fills
        /// ResourceShare, the size bounds, mdOrientation and SoftwareCapture, which the grid checks
        /// use.
        /// </summary>
        public Page_PreDisplay()
        {
            InitializeComponent();
            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];
            // logo
            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            acpVersion = "appDC " + "2019.12.25";

            BitmapImage bitmapSiteSymbol = new BitmapImage();
            bitmapSiteSymbol.BeginInit();
            // The logo is loaded from acpSiteURL with the file name appended, so acpSiteURL must
            // be an absolute URI that already ends with its separator.
            bitmapSiteSymbol.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            bitmapSiteSymbol.EndInit();
            ImageClient.Source = bitmapSiteSymbol;
            // lbVersion keeps this locally built text, even though acpVersion is replaced by the
            // application property a few lines below.
            lbVersion.Content = acpVersion;
            // logo
            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            acpVersion = (string)Application.Current.Properties["acpVersion"];
            acpCompanyCode = (string)Application.Current.Properties["acpCompanyCode"];
            acpOfficeCode = (string)Application.Current.Properties["acpOfficeCode"];
            // Company and office codes must be read before this call, since both setup queries
            // filter on them.
            InitializeVariable();

            // detect user role
            string loginName = (string)Application.Current.Properties["acpLoginName"];
            // The role is looked up with the login name as @idUser.
            strDB = "SELECT Rol FROM secRoles A JOIN secRolUsr B ON B.idRoles = A.idRoles WHERE B.idUser = @idUser";
            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@idUser";
            Obj_Param[0] = loginName;
            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            // Only the first returned role is used, and the query must return at least one row.
            // Roles other than the two below leave ModeDC unset.
            string rol = dsDB.Tables[0].Rows[0]["Rol"].ToString();
            if (rol == "DC_CERTIFICADOR")
            {
                ModeDC = "SIGNCATALOG";
                Title.Content = "Proceso de Firma y Catalogación de Documentos Digitales";
            }
            if (rol == "DC_QCONTROL")
            {
                ModeDC = "QCONTROL";
            }
            CargaDDL = false;

            // When setup failed, the grid stays hidden and only Continue is shown, placed where
            // the accept buttons normally sit.
            if (Status_MD == true)
            {
                ShowGrid();
            }
            else
            {
                Canvas.SetLeft(buContinue, 413);
                Canvas.SetTop(buContinue, 650);
                buContinue.Visibility = Visibility.Visible;
                buCancel.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Runs three checks in sequence, each skipped once Status_MD is false: whether a WAIT row
        /// exists, whether a REFERENCE row exists, and whether the input folder holds any PDF. It
        /// reports each result through lbInforma and lbMsg.
        /// </summary>
        private void InitializeVariable()
        {
            // First load
            if (acpOfficeCode == "0")
            { lbEnvironment.Content = "Ambiente TEST"; }
            else
            { lbEnvironment.Content = "Ambiente PRODUCTION"; }

            // Starts as true and is only ever lowered below. Buttons and grid start hidden so that
            // ShowGrid or the constructor decide what becomes visible.
            Status_MD = true;
            buContinue.Visibility = Visibility.Hidden;
            buAcceptOmit.Visibility = Visibility.Hidden;
            buAccept.Visibility = Visibility.Hidden;
            dgv.Visibility = Visibility.Hidden;
            lbMsg.Content = "";
            lbInforma.Content = "";
            buControlAccept.Visibility = Visibility.Hidden;
            buControlCancel.Visibility = Visibility.Hidden;

            // detect if exist WAIT - CONTROL QUALITY

            try
            {
                Status_WAIT = false;
                // A WAIT row for this company and office marks a batch that is already registered.
                // Finding one enables the accept buttons in ShowGrid and stops a second WAIT row
                // from being inserted later.
                strDB = "SELECT * FROM cynovo_ConfigDigit WHERE cdCompany = @cdCompany AND cdOffice = @cdOffice AND cdStatus = @cdStatus";
                cmd = new cmDB_app();
                Cant_Param = 3;
                Str_Param[0] = "@cdCompany";
                Obj_Param[0] = acpCompanyCode;
                Str_Param[1] = "@cdOffice";
                Obj_Param[1] = acpOfficeCode;
                Str_Param[2] = "@cdStatus";
                Obj_Param[2] = "WAIT";
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                // A positive cmd.Cant is taken to mean that matching rows came back.
                if (cmd.Cant > 0)
                {
                    Flag_Control_First = true;
                    Status_WAIT = true;
                    lbInforma.Content = "Revisión de Control de Calidad";
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Content = "El registro de Digitalización Certificada está en espera.";
                }
                else
                {
                    Flag_Control_First = false;
                }
            }
            catch (Exception e)
            {
                // A failed WAIT lookup blocks every later stage, not only this one.
                Status_MD = false;
                lbInforma.Content = "Error en lectura de MetaData WAIT";
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Content = e.Message;
            }


            if (Status_MD == true)
            {
                // detect configDigit
                try
                {
                    ConfigExist = false;
                    // The REFERENCE row holds the office's expected orientation, keyword method,
                    // input folder, capture software and page size.
                    strDB = "SELECT * FROM cynovo_ConfigDigit WHERE cdCompany = @cdCompany AND cdOffice = @cdOffice AND cdStatus = @cdStatus";
                    cmd = new cmDB_app();
                    Cant_Param = 3;
                    Str_Param[0] = "@cdCompany";
                    Obj_Param[0] = acpCompanyCode;
                    Str_Param[1] = "@cdOffice";
                    Obj_Param[1] = acpOfficeCode;
                    Str_Param[2] = "@cdStatus";
                    Obj_Param[2] = "REFERENCE";
                    dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                    if (cmd.Cant > 0)
                    {
                        ConfigExist = true;
                        mdOrientation = dsDB.Tables[0].Rows[0]["cdOrientation"].ToString();
                        mdWayToKeywords = dsDB.Tables[0].Rows[0]["cdWayToKeywords"].ToString();
                        ResourceShare = dsDB.Tables[0].Rows[0]["cdDirectoryInput"].ToString();
                        SoftwareCapture = dsDB.Tables[0].Rows[0]["cdSoftwareCapture"].ToString();
                        string size = dsDB.Tables[0].Rows[0]["cdSize"].ToString();
                        // Only "A4" and "OF" are mapped; sizePDF holds width x height in PDF
                        // units. A4 uses the standard 595x842 points.
                        if(size.Trim() == "A4")
                        { sizePDF = "595x842"; }
                        if (size.Trim() == "OF")
                        { sizePDF = "608x1005"; }
                        string[] strsplit = sizePDF.Split('x');
                        // Bounds are the size times 0.97 and 1.03, truncated by the int cast. For
                        // A4: width 577 to 612 (577.15 and 612.85 truncated) and height 816 to 867
                        // (816.74 and 867.26 truncated).
                        sizeLimInfAncho = (int)(Convert.ToInt32(strsplit[0]) * 0.97);
                        sizeLimSupAncho = (int)(Convert.ToInt32(strsplit[0]) * 1.03);
                        sizeLimInfLargo = (int)(Convert.ToInt32(strsplit[1]) * 0.97);
                        sizeLimSupLargo = (int)(Convert.ToInt32(strsplit[1]) * 1.03);

                    }
                    else
                    {
                        // Without a REFERENCE row there is no size, folder or software to check
                        // against, so setup stops here.
                        Status_MD = false;
                        lbInforma.Content = "Sin Referencia de MetaData";
                        lbMsg.Foreground = Brushes.Red;
                        lbMsg.Content = "No se ha detectado ningún registro referencia de MetaData";
                    }
                }
                catch (Exception e)
                {
                    Status_MD = false;
                    lbInforma.Content = "Error en lectura de MetaData REFERENCE";
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Content = e.Message;
                }
            }

            if (Status_MD == true)
            {
                // detect PDFs in ResourceShare
                DirectoryInfo dirInfo = new DirectoryInfo(ResourceShare);
                // A missing input folder returns at once with Status_MD false, so the PDF scan
                // below does not run.
                if (!dirInfo.Exists)
                {
                    Status_MD = false;
                    lbInforma.Content = "No se ha detectado ningún proceso de digitalización";
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Content = "No se encuentra la carpeta inicial de digitalización: " + ResourceShare;
                    return;
                }
                // The loop stops at the first PDF and writes its creation date into lbInforma. The
                // check after it uses lbInforma as the "found" flag.
                foreach (FileInfo fi in dirInfo.GetFiles("*.PDF"))
                {
                    if (fi.Extension.Contains("pdf") | fi.Extension.Contains("PDF"))
                    {
                        lbInforma.Content = fi.CreationTime.ToShortDateString();
                        break;
                    }
                }
                // If no PDF was found, the page reports it and lowers Status_MD, so the
                // constructor shows only Continue.
                if (lbInforma.Content.ToString() == "")
                {
                    buAccept.Visibility = Visibility.Hidden;
                    buAcceptOmit.Visibility = Visibility.Hidden;
                    lbInforma.Content = "No se ha detectado ningún proceso de digitalización";
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Content = "No hay archivos PDF en la carpeta inicial de digitalización";
                    Status_MD = false;
                }
            }
        }
        /// <summary>
        /// Builds dt_dgv with four text columns: DI (view link), CH (Procesar/Descartar), NA (file
        /// name) and OB (check result). It fills one row per PDF from CheckConfigDigit, then picks
        /// the visible buttons from ModeDC, Flag_Control_First and whether any row failed.
        /// </summary>
        private void ShowGrid()
        {
            lbMsg.Content = "";
            ExistBadFile = false;
            dgv.Visibility = Visibility.Visible;

            // Columns are added by index order DI, CH, NA, OB. Later code reads them by position 0
            // to 3, so this order must be kept.
            dt_dgv = new DataTable("dt_dgv");
            DataColumn dcol01 = new DataColumn("DI");
            dt_dgv.Columns.Add(dcol01);
            DataColumn dcol02 = new DataColumn("CH");
            dt_dgv.Columns.Add(dcol02);
            DataColumn dcol03 = new DataColumn("NA");
            dt_dgv.Columns.Add(dcol03);
            DataColumn dcol04 = new DataColumn("OB");
            dt_dgv.Columns.Add(dcol04);


            // agregar columnas al dgv
            DataGridTextColumn column1 = new DataGridTextColumn();
            // Each grid column binds by name to a dt_dgv column. The grid's column display order
            // is what dgv_SelectedCellsChanged uses to decide the action.
            column1.Header = "Visualizar";
            column1.Binding = new System.Windows.Data.Binding("DI");
            column1.Width = 100;
            dgv.Columns.Add(column1);

            DataGridTextColumn column2 = new DataGridTextColumn();
            column2.Header = "Estado";
            column2.Binding = new System.Windows.Data.Binding("CH");
            column2.Width = 100;
            dgv.Columns.Add(column2);

            DataGridTextColumn column3 = new DataGridTextColumn();
            column3.Header = "Nombre del PDF";
            column3.Binding = new System.Windows.Data.Binding("NA");
            column3.Width = 200;
            dgv.Columns.Add(column3);

            DataGridTextColumn column4 = new DataGridTextColumn();
            column4.Header = "Observaciones";
            column4.Binding = new System.Windows.Data.Binding("OB");
            column4.Width = 400;
            dgv.Columns.Add(column4);

            DirectoryInfo dirInfo = new DirectoryInfo(ResourceShare);
            FileInfo[] files = dirInfo.GetFiles("*.PDF");
            // Total_PDF counts every PDF found, including ones that will be rejected;
            // buAcceptOmit_Click later logs it.
            Total_PDF = files.Length;

            // With orientation H the width and height bounds trade places. For A4 the width must
            // then be 816 to 867 and the height 577 to 612. ShowGrid runs once from the
            // constructor, so the swap happens once.
            if (mdOrientation == "H")
            {
                int limInfAncho = sizeLimInfAncho;
                int limSupAncho = sizeLimSupAncho;
                sizeLimInfAncho = sizeLimInfLargo;
                sizeLimSupAncho = sizeLimSupLargo;
                sizeLimInfLargo = limInfAncho;
                sizeLimSupLargo = limSupAncho;
            }
            landscape = false;
            foreach (FileInfo fi in files)
            {
                if (fi.Extension.Contains("pdf") | fi.Extension.Contains("PDF"))
                {
                    DataRow drow = dt_dgv.NewRow();
                    drow["DI"] = "Ver Archivo";
                    drow["CH"] = "Procesar";
                    drow["NA"] = fi.Name;

                    // control de calidad sw capturador y tamaño pdf
                    string result = CheckConfigDigit(fi.FullName);
                    // Any result other than exactly "OK" marks the row Descartar and sets
                    // ExistBadFile.
                    drow["OB"] = result;
                    if (result != "OK")
                    {
                        drow["CH"] = "Descartar";
                        ExistBadFile = true;
                    }
                    dt_dgv.Rows.Add(drow);
                }
            }

            if (dt_dgv.Rows.Count == 0)
            {
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Content = "No hay registros para esta búsqueda";
            }

            // dgv binds through its DataContext to this table, so later edits to dt_dgv rows show
            // up in the grid.
            dgv.DataContext = dt_dgv;

            // Quality control users get only the control accept and cancel buttons. Their accept
            // path runs the same routine as the certifier's omit button.
            if (ModeDC == "QCONTROL")
            {
                buCancel.Visibility = Visibility.Hidden;
                buAcceptOmit.Visibility = Visibility.Hidden;
                Canvas.SetLeft(buControlCancel, 594);
                Canvas.SetTop(buControlCancel, 650);
                buControlCancel.Visibility = Visibility.Visible;

                Canvas.SetLeft(buControlAccept, 413);
                Canvas.SetTop(buControlAccept, 650);
                buControlAccept.Visibility = Visibility.Visible;

            }
            else
            {
                // For other roles the accept buttons appear only when a WAIT row exists: Aceptar
                // Omitir if some file failed, Aceptar if all passed and at least one row exists.
                if (Flag_Control_First == true)
                {
                    if (ExistBadFile == true)
                    {
                        Canvas.SetLeft(buAcceptOmit, 413);
                        Canvas.SetTop(buAcceptOmit, 650);
                        buAcceptOmit.Visibility = Visibility.Visible;
                        buAccept.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        buAcceptOmit.Visibility = Visibility.Hidden;
                        if (dt_dgv.Rows.Count != 0)
                            buAccept.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Content = "Usuario no habilitado a procesar hasta que pase por control de calidad";
                }
            }
            // Shown once after all files are checked, whatever the role.
            if (landscape)
            { MessageBox.Show("Es probable que los documentos hayan sido digitalizados de forma diferente a la declarada en MetaData. Revise por favor"); }
        }
        /// <summary>
        /// Returns to the main page without changing any file or record.
        /// </summary>
        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            Uri myUri = new Uri("Page_Principal.xaml", UriKind.Relative);
            NavigationService.Navigate(myUri);
        }

        private void buAccept_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // certificated digitalization process - App Start
                Application.Current.Properties["CallFromPKI"] = "CALL_YES";
                // CallFromPKI is set before the certification page is constructed.
                Page_CertificatedDigitalization page_Cert = new Page_CertificatedDigitalization();
                NavigationService.Navigate(page_Cert);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ERROR. Llamando al proceso de firma. " + ex.Message);
            }
        }
        /// <summary>
        /// Returns true only when the input folder holds as many PDF files as TXT files. Only the
        /// counts are compared, not the names: three PDFs and three unrelated TXTs still pass.
        /// </summary>
        private bool Control_PDF_TXT()
        {
            bool flag = true;

            DirectoryInfo dirinfo = new DirectoryInfo(ResourceShare);
            int cantPDF = dirinfo.GetFiles("*.PDF").Length;
            int cantTXT = dirinfo.GetFiles("*.TXT").Length;

            if (cantPDF != cantTXT)
            { flag = false; }

            return flag;
        }
        /// <summary>
        /// Checks the TXT requirement, then moves each row whose OB lacks "OK" to the rejected
        /// folder and logs it. It shows Continue, and when no WAIT row existed and every move
        /// succeeded, it inserts a WAIT row cloned from REFERENCE and logs the batch start.
        /// </summary>
        private void buAcceptOmit_Click(object sender, RoutedEventArgs e)
        {
            bool ctrl_status = true;

            // Only the WEB SERVICE and OCR keyword methods need a TXT per PDF; any other method
            // skips the count check.
            if (mdWayToKeywords == "WEB SERVICE" | mdWayToKeywords == "OCR")
            {
                ctrl_status = Control_PDF_TXT();
            }

            if (ctrl_status == true)
            {

                // Goes false if any file move fails. That one flag is enough to skip the WAIT
                // insert, while the loop still tries the remaining files.
                bool CtrlMoveData = true;
                // set BatchID
                string BatchID = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') +
                                DateTime.Now.Hour.ToString().PadLeft(2, '0') + DateTime.Now.Minute.ToString().PadLeft(2, '0') + DateTime.Now.Second.ToString().PadLeft(2, '0');
                decimal decBatchID;
                // BatchID is a 14-digit timestamp: a four-digit year, then two digits each for
                // month, day, hour, minute and second. The zero padding keeps the length fixed, so
                // the decimal keeps every digit.
                decBatchID = Convert.ToDecimal(BatchID);
                string ResourceRejected;
                // The rejected folder comes from the ResourceRejected application setting, not
                // from the REFERENCE row.
                ResourceRejected = ConfigurationManager.AppSettings["ResourceRejected"];

                foreach (DataRow r in dt_dgv.Rows)
                {
                    // Column 3 is OB. A row counts as rejected unless its text contains "OK",
                    // which covers size, software, unreadable and manually discarded rows.
                    if (r[3].ToString().Contains("OK") == false)
                    {
                        //move FilePDF to Resource Rejected
                        try
                        {
                            FileInfo filePDF = new FileInfo(ResourceShare + "\\" + r[2]);
                            // The copy overwrites a same-named file in the rejected folder. The
                            // source is deleted only after the copy and the log entry succeed.
                            filePDF.CopyTo(ResourceRejected + "\\" + r[2], true);
                            // Length is read from the source file, which still exists at this
                            // point, and is logged as the file's size.
                            decimal lenPDF = filePDF.Length;

                            string fileName = filePDF.Name;
                            if (fileName.Length > 50)
                            { fileName = fileName.Substring(0, 50); }
                            string motivo = "";
                            // The checks run in order and a later match overwrites an earlier one.
                            // "Tamaño y/o Software inaccesible" contains both words, so it ends as
                            // "SOFT. ". A manual discard gives "CONTROL. ".
                            if (r[3].ToString().Contains("Tamaño"))
                            { motivo = "SIZE. "; }
                            if (r[3].ToString().Contains("Software"))
                            { motivo = "SOFT. "; }
                            if (r[3].ToString().Contains("Descartado"))
                            { motivo = "CONTROL. "; }
                            string obs = motivo + r[3].ToString();

                            // Observations are cut to 70 characters and file names to 50 before
                            // logging.
                            if (obs.Length > 70)
                            { obs = obs.Substring(0, 70); }

                            //write log traffic
                            string log = "ID: " + BatchID + ". OUT-" + fileName;
                            // The prefix "ID: " plus the 14-digit BatchID plus ". OUT-" takes 24
                            // characters, so at most 26 characters of the file name survive this
                            // cut.
                            if (log.Length > 50)
                            { log = log.Substring(0, 50); }

                            cynovo_AppLogTraffic logTraffic = new cynovo_AppLogTraffic();
                            logTraffic.Log_File(acpCompanyCode, acpOfficeCode, lbLoginName.Content.ToString(), "DIGIT.CERTIFIED", log, obs, lenPDF);

                            // delete source file
                            filePDF.Delete();
                        }
                        catch (Exception ex)
                        {
                            // A failure leaves the file in the input folder and shows only the
                            // latest error message. The loop continues with the next row.
                            lbMsg.Foreground = Brushes.Red;
                            lbMsg.Content = ex.Message;
                            CtrlMoveData = false;
                        }
                    }
                }
                // Continue replaces every other button whether or not moves failed, so this
                // routine cannot be run twice from the page.
                Canvas.SetLeft(buContinue, 413);
                Canvas.SetTop(buContinue, 650);
                buContinue.Visibility = Visibility.Visible;
                buAccept.Visibility = Visibility.Hidden;
                buAcceptOmit.Visibility = Visibility.Hidden;
                buCancel.Visibility = Visibility.Hidden;

                // With an existing WAIT row the batch is already registered, so only the message
                // is shown and no row is inserted.
                if (Status_WAIT == true)
                {
                    lbMsg.Foreground = Brushes.Green;
                    lbMsg.Content = "El lote ha sido revisado y si los hubiera, se han eliminado y auditados los archivos descartados.";
                }
                else
                {
                    if (CtrlMoveData == true)
                    {
                        // nuevo registro WAIT a partir de reference
                        strDB = "INSERT INTO cynovo_ConfigDigit (cdCompany, cdOffice, cdResol, cdSize, cdLanguage, cdSoftwareCapture, cdSoftwareManager, cdSignerId, cdSignerName, cdSignerCargo, cdDirectoryInput, cdTSA, cdSignerAC, cdIdCode, cdUser, cdStatus, cdCancelMotive, cdWayToKeywords, cdOrientation, cdCA_ID, cdRoot_ID, cdCRL_URL) " +
                            "SELECT cdCompany, cdOffice, cdResol, cdSize, cdLanguage, cdSoftwareCapture, cdSoftwareManager, cdSignerId, cdSignerName, cdSignerCargo, cdDirectoryInput, cdTSA, cdSignerAC, " + decBatchID + ", @cdUser, 'WAIT', ' ', cdWayToKeywords, cdOrientation, cdCA_ID, cdRoot_ID, cdCRL_URL " +
                            "FROM cynovo_ConfigDigit WHERE cdCompany = @cdCompany AND cdOffice = @cdOffice AND cdStatus = @cdStatus";

                        // The insert copies the REFERENCE row's columns and sets cdIdCode to the
                        // numeric BatchID, cdUser to the login name, cdStatus to 'WAIT' and
                        // cdCancelMotive to a single space. The next InitializeVariable run finds
                        // this row as the WAIT record.
                        cmd = new cmDB_app();
                        // Four parameters are in use here; slot 3 carries @cdUser, which only this
                        // statement needs.
                        Cant_Param = 4;
                        Str_Param[0] = "@cdCompany";
                        Obj_Param[0] = acpCompanyCode;
                        Str_Param[1] = "@cdOffice";
                        Obj_Param[1] = acpOfficeCode;
                        Str_Param[2] = "@cdStatus";
                        Obj_Param[2] = "REFERENCE";
                        Str_Param[3] = "@cdUser";
                        Obj_Param[3] = lbLoginName.Content.ToString();
                        cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                        lbMsg.Foreground = Brushes.Green;
                        lbMsg.Content = "El lote ha sido revisado y si los hubiera, se han eliminado y auditados los archivos descartados.";

                        // The batch-start entry passes Total_PDF times 1024 in the same argument
                        // where the per-file entries pass byte length. For 5 PDFs that is 5120.
                        Total_PDF = Total_PDF * 1024;
                        cynovo_AppLogTraffic logTraffic = new cynovo_AppLogTraffic();
                        logTraffic.Log_File(acpCompanyCode, acpOfficeCode, lbLoginName.Content.ToString(),
                        "DIGIT.CERTIFIED", "ID: " + BatchID.ToString() + ". Proceso Iniciado", "", Total_PDF);

                    }
                }

            }
            else
            {
                // When the TXT count check fails, nothing is moved or inserted, and only the
                // control cancel button is offered as the way back.
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Content = "Formas de catalogar por WEB SERVICE u OCR requieren que haya un TXT por cada PDF";
                Canvas.SetLeft(buControlCancel, 413);
                buControlCancel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Quality control users return to the main page and certifiers go on to the certification
        /// page.
        /// </summary>
        private void buContinue_Click(object sender, RoutedEventArgs e)
        {
            if (ModeDC == "QCONTROL")
            {
                Uri myUri = new Uri("Page_Principal.xaml", UriKind.Relative);
                NavigationService.Navigate(myUri);
            }
            if (ModeDC == "SIGNCATALOG")
            {
                Page_CertificatedDigitalization page_Cert = new Page_CertificatedDigitalization();
                NavigationService.Navigate(page_Cert);
            }
        }

        private void dgv_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            DataGridRow row = e.Row;
            // Column 3 is OB: rows whose result contains "OK" are drawn blue and all others red.
            // This runs as each row is generated, so rows rebuilt after a toggle get recoloured.
            if ((row.Item as DataRowView)[3].ToString().Contains("OK"))
            {
                row.Foreground = Brushes.Blue;
            }
            else
            { row.Foreground = Brushes.Red; }
        }

        /// <summary>
        /// Opens the PDF with iTextSharp and checks page 1 only. The width and height must fall
        /// inside the bounds after rounding, and the Creator entry must equal SoftwareCapture,
        /// ignoring case and surrounding spaces. The last failing check sets the returned text.
        /// </summary>
        private string CheckConfigDigit(string FullName)
        {
            // The landscape flag is reset once in ShowGrid, so after its loop it tells whether any
            // file had the wrong size.
            string estado = "OK";
            PdfReader pdfReader = null;
            try
            {
                pdfReader = new PdfReader(FullName);
                // The Creator entry is what is compared with SoftwareCapture; it is not the
                // Producer entry, despite the local variable's name.
                string producer = pdfReader.Info["Creator"].ToString();

                // Only the first page's size is examined; other pages are not checked.
                var pageSize = pdfReader.GetPageSize(1);

                // Example with A4 portrait bounds: a 612x792 page passes width (577 to 612) but
                // fails height (816 to 867), giving "612x792. Tamaño incorrecto".
                if (Math.Round(pageSize.Width) >= sizeLimInfAncho & Math.Round(pageSize.Width) <= sizeLimSupAncho)
                { }
                else
                {
                    estado = $"{pageSize.Width}x{pageSize.Height}. Tamaño incorrecto";
                    landscape = true;
                }

                if (Math.Round(pageSize.Height) >= sizeLimInfLargo & Math.Round(pageSize.Height) <= sizeLimSupLargo)
                { }
                else
                {
                    estado = $"{pageSize.Width}x{pageSize.Height}. Tamaño incorrecto";
                    landscape = true;
                }

                // A software mismatch replaces any size message, so a row shows only the software
                // error even when the size was also wrong.
                if (producer.ToUpper().Trim() != SoftwareCapture.ToUpper().Trim())
                {
                    // max 20
                    if (producer.Length > 20)
                    { producer = producer.Substring(0, 20); }
                    estado = producer + ". Software de captura incorrecto";
                }
            }
            catch (Exception)
            {
                // Any exception while opening or reading the file gives this fixed text. Its
                // "Tamaño" and "Software" words steer the rejection motive in buAcceptOmit_Click.
                estado = "Tamaño y/o Software inaccesible";
            }
            finally
            {
                // Libera el archivo, que puede moverse a rechazados
                if (pdfReader != null)
                { pdfReader.Close(); }
            }
            return estado;
        }
        /// <summary>
        /// Acts on the clicked column by display index: 0 opens the file, 1 toggles
        /// Procesar/Descartar, 2 shows metadata. It then rebuilds dt_dgv and recomputes
        /// ExistBadFile to decide which accept button is visible.
        /// </summary>
        private void dgv_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (dgv.SelectedIndex != -1)
            {
                int col_currentIndex = dgv.CurrentColumn.DisplayIndex;
                var item = dgv.SelectedItem as DataRowView;
                int sel_col_index = dgv.CurrentCell.Column.DisplayIndex;
                // contenido holds the text of the selected cell, so for column 2 it is the file
                // name passed to MetaData.
                string contenido = item.Row.ItemArray[sel_col_index].ToString();
                string fileName = item.Row.ItemArray[2].ToString();

                if (col_currentIndex == 0)
                {
                    Display(fileName);
                }
                if (col_currentIndex == 1)
                {
                    // Rows that failed the automatic size or software check cannot be toggled.
                    // Only rows with "OK" or a manual discard switch between the two states.
                    if (item.Row.ItemArray[3].ToString().Contains("incorrecto") == false && item.Row.ItemArray[3].ToString().Contains("inaccesible") == false)
                    {
                        // item.Row is the clicked file's row of dt_dgv, also when the grid is sorted
                        if (item.Row.ItemArray[1].ToString() == "Procesar")
                        {
                            // The OB text set here contains neither "OK" nor the blocked words.
                            // That keeps it toggleable, makes the row count as rejected, and gives
                            // the "CONTROL. " motive when moved.
                            item.Row[1] = "Descartar";
                            item.Row[3] = "Descartado por Control de Calidad";
                        }
                        else
                        {
                            // Restoring "OK" exactly is what makes the row count as good again in
                            // the rebuild below and in buAcceptOmit_Click.
                            item.Row[1] = "Procesar";
                            item.Row[3] = "OK";
                        }

                    }
                }
                // Column 2 ("Nombre del PDF") shows the file's metadata.
                if (col_currentIndex == 2)
                {
                    MetaData(contenido);
                }

            }
            // refresh grid and verify canvas by status
            try
            {
                // The rows are copied into a temporary table, dt_dgv is cleared and refilled, so
                // the grid regenerates its rows and LoadingRow recolours them.
                DataTable dt_dgv_refresh = new DataTable();
                DataColumn dcol01 = new DataColumn("DI");
                dt_dgv_refresh.Columns.Add(dcol01);
                DataColumn dcol02 = new DataColumn("CH");
                dt_dgv_refresh.Columns.Add(dcol02);
                DataColumn dcol03 = new DataColumn("NA");
                dt_dgv_refresh.Columns.Add(dcol03);
                DataColumn dcol04 = new DataColumn("OB");
                dt_dgv_refresh.Columns.Add(dcol04);

                foreach (DataRow row in dt_dgv.Rows)
                {
                    DataRow drow = dt_dgv_refresh.NewRow();
                    drow[0] = row[0];
                    drow[1] = row[1];
                    drow[2] = row[2];
                    drow[3] = row[3];
                    dt_dgv_refresh.Rows.Add(drow);
                }

                dt_dgv.Clear();
                // Recomputed from scratch: a row is bad unless its OB is exactly "OK".
                ExistBadFile = false;
                foreach (DataRow row in dt_dgv_refresh.Rows)
                {
                    DataRow drow = dt_dgv.NewRow();
                    drow[0] = row[0];
                    drow[1] = row[1];
                    drow[2] = row[2];
                    drow[3] = row[3];
                    dt_dgv.Rows.Add(drow);

                    if (drow[3].ToString() != "OK")
                    { ExistBadFile = true; }
                }

                // Aceptar Omitir stays visible only for a certifier with a WAIT row present, as
                // the branch below states.
                if (ExistBadFile == true)
                {
                    Canvas.SetLeft(buAcceptOmit, 413);
                    Canvas.SetTop(buAcceptOmit, 650);
                    buAcceptOmit.Visibility = Visibility.Visible;
                    buAccept.Visibility = Visibility.Hidden;
                    // Omitting discarded files is offered only to the certifier, once quality
                    // control has passed (Flag_Control_First). Otherwise the button is hidden again.
                    if (ModeDC == "SIGNCATALOG" && Flag_Control_First == true)
                    { }
                    else
                    { buAcceptOmit.Visibility = Visibility.Hidden;  }
                }
                else
                {
                    buAcceptOmit.Visibility = Visibility.Hidden;
                    // Como en ShowGrid: Aceptar solo para el certificador, después del control de calidad
                    if (ModeDC == "SIGNCATALOG" && Flag_Control_First == true)
                        buAccept.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Reads the Author, CreationDate, Creator, Producer and Keywords entries when present and
        /// shows them in a message box. Missing entries stay empty.
        /// </summary>
        private void MetaData(string filename)
        {
            // The file is located in ResourceShare by the name taken from the clicked grid cell.
            PdfReader pdfReader = new PdfReader(ResourceShare + "\\" + filename);
            string author = "";
            string creationdate_str = "";
            string creationdate = "";
            string creator = "";
            string producer = "";
            string keywords = "";

            if (pdfReader.Info.Contains("Author"))
            { author = pdfReader.Info["Author"].ToString(); }
            if (pdfReader.Info.Contains("CreationDate"))
            {
                creationdate_str = pdfReader.Info["CreationDate"].ToString();
                // The PDF date string starts "D:" then YYYYMMDDHHmm, so these slices give
                // day/month/year hour:minute. Substring requires at least 14 characters.
                creationdate = creationdate_str.Substring(8, 2) + "/" + creationdate_str.Substring(6, 2) + "/" + creationdate_str.Substring(2, 4) + " " + creationdate_str.Substring(10, 2) + ":" + creationdate_str.Substring(12, 2);
            }
            if (pdfReader.Info.Contains("Creator"))
            { creator = pdfReader.Info["Creator"].ToString(); }
            if (pdfReader.Info.Contains("Producer"))
            { producer = pdfReader.Info["Producer"].ToString(); }
            if (pdfReader.Info.Contains("Keywords"))
            { keywords = pdfReader.Info["Keywords"].ToString(); }
            // The reader is closed before the message box opens, so the file is not held while the
            // box waits.
            pdfReader.Close();

            MessageBox.Show("Metadata del archivo: " + filename.ToUpper() + Environment.NewLine +
                "-------------------------------------------------------------------------------" + Environment.NewLine +
                "Autor: " + author.ToUpper() + Environment.NewLine +
                "Fecha: " + creationdate + Environment.NewLine +
                "Producido: " + producer.ToUpper() + Environment.NewLine +
                "Software: " + creator.ToUpper() + Environment.NewLine +
                "Palabras Claves: " + keywords + Environment.NewLine
                , "Informe de Digitalización", MessageBoxButton.OK);
        }

        private void Display(string filename)
        {
            try
            {
                // Opens the PDF with whatever program the system associates with it. Any failure
                // shows a red "not available" message instead.
                System.Diagnostics.Process.Start(ResourceShare + "\\" + filename);
            }
            catch
            {
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Content = "El documento solicitado no se encuentra disponible";
            }
        }

        /// <summary>
        /// Closes the whole application, not just this page.
        /// </summary>
        public void gfOut(Object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void buControlCancel_Click(object sender, RoutedEventArgs e)
        {
            Uri myUri = new Uri("Page_Principal.xaml", UriKind.Relative);
            NavigationService.Navigate(myUri);
        }

        /// <summary>
        /// Hides both control buttons first, so the routine, which shows Continue at the end,
        /// leaves only that button visible.
        /// </summary>
        private void buControlAccept_Click(object sender, RoutedEventArgs e)
        {
            buControlAccept.Visibility = Visibility.Hidden;
            buControlCancel.Visibility = Visibility.Hidden;
            // The routine ignores its sender and event arguments, so passing null is enough. The
            // same move, log and WAIT insert steps run as for the certifier.
            buAcceptOmit_Click(null, null);
        }
    }
}
