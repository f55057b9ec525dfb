/*
 * Runs one certified-digitalization batch in a WPF page. The page reads the waiting
 * cynovo_ConfigDigit row for the configured company and office, can write PDF/A copies of the
 * input folder's PDFs, and signs those copies with the signer's certificate from the current
 * user's store on a BackgroundWorker. It then zips the signed output and uploads it through an
 * external batch script. The input folder named in that row holds two subfolders: OutputPDFA for
 * the converted files and OutputPDFASign for the signed ones, and each stage reads the folder the
 * previous stage wrote. A good upload marks the row DONE, writes a traffic log entry and an audit
 * row, opens the site's follow-up page and empties the folders; a confirmed cancellation marks the
 * row CANCEL instead. State is kept in public fields shared by the constructor, the button
 * handlers and the worker callbacks, so buSign_Click must set certSelected, pTSA, UserLog and
 * wTitle before the worker starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;  
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Net;

using System.Data.SqlClient;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.X509;

using iTextSharp.text;
using iTextSharp.text.pdf;

using Ionic.Zip;


using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace appDC
{
    public partial class Page_CertificatedDigitalization : Page
    {
        /// <summary>
        /// Number of leading slots of Str_Param and Obj_Param handed to the next cmDB_app call;
        /// each query sets it just before filling those slots.
        /// </summary>
        public int Cant_Param = 0;
        public string strDB;

        /// <summary>
        /// Result of the most recent query. Every query in this page overwrites it, so values
        /// needed later are copied into fields before the next query runs.
        /// </summary>
        public DataSet dsDB;
        public cmDB_app cmd;
        public string connStr_root;

        /// <summary>
        /// Number of PDFs that SignNow found in OutputPDFA; it is scaled just before the final log
        /// entry is written.
        /// </summary>
        public int Total_PDFsigned = 0;
        // Variables para upLoad del resultado
        public string pSiteFTPaddress;
        public string pSiteFTPpath;
        public string pSiteFTPuser;
        public string pSiteFTPpassword;

        //Declara la Variable acp para los datos desde APP_PARAM y Páginas previas
        public string acpSiteURL, acpConnStr, acpVersion, acpIssuerName, acpUserId;

        /// <summary>
        /// Upload credentials and target. When acpServer is localConn the upload code overwrites
        /// the user and password with anonymous values, and those stay in place for a retry.
        /// </summary>
        public string acpSiteFTPuser, acpSiteFTPpassword, acpSiteFTPaddress, acpSiteFTPpath;
        //Declara la Variable acp para los datos de Certificación - corresponde a CynoVo v3
        public string acpCompanyCode, acpOfficeCode, acpMDATA;

        /// <summary>
        /// Batch process started through cmd.exe for the upload; the completion handler and the
        /// retry poll its HasExited before they read the transfer log.
        /// </summary>
        public Process process;

        // Variables para el proceso de firma
        public X509Certificate2 certSelected = null;
        /// <summary>
        /// True only after a certificate has passed ValidityControl and has a private key; every
        /// rejection path sets it back to false.
        /// </summary>
        public bool wSelectedCert = false;
        /// <summary>
        /// Parallel arrays of parameter names and values for cmDB_app calls. Slots past Cant_Param
        /// keep whatever an earlier query left in them.
        /// </summary>
        public string[] Str_Param = new string[60];
        public object[] Obj_Param = new object[60];
        /// <summary>
        /// Issuer of the signing certificate, saved when signing starts and later cut down into two
        /// slots of the audit row.
        /// </summary>
        public string signIssuer;

        /// <summary>
        /// Number of PDFs that SignNow attempted, including one whose signing failed; lbFirVal
        /// shows it after a good upload.
        /// </summary>
        public int Cant_Firmados = 0;
        /// <summary>
        /// Progress percentage sent by SignNow, computed against all the files in OutputPDFA and
        /// not only the PDFs.
        /// </summary>
        public int porc;
        /// <summary>
        /// set_8_Document is the eight-slot audit row that is built after a good upload and
        /// inserted into cynovo_TrustAudit.
        /// </summary>
        public object[] set_Document, set_8_Document;

        /// <summary>
        /// Timestamp authority, copied from tbTSA when signing starts and passed to every
        /// SignHashed call.
        /// </summary>
        public string pTSA;
        public string acpSignReason, acpSignLocation, acpLocalShareFolder, acpDataLocalHelper;
        /// <summary>
        /// Holds the same value as tbSignMassiveDir. SignNow builds its folder paths from it, and
        /// ValidityControl saves the downloaded CRL there.
        /// </summary>
        public string ResourceShare;

        /// <summary>
        /// Metadata read from the waiting configuration row; ToPDFA writes the signer and software
        /// fields into each PDF/A copy.
        /// </summary>
        public string mdResol, mdSize, mdLanguage,
                      mdSoftwareCapture, mdSoftwareManager,
                      mdSignerId, mdSignerName, mdSignerCargo, mdWayToKeywords;

        /// <summary>
        /// Strings read from the configuration row, not text boxes: the input folder, the timestamp
        /// authority, and the issuer name used to search the certificate store.
        /// </summary>
        public string tbSignMassiveDir, tbTSA, tbSignerAC;
        /// <summary>
        /// EstadoFirma holds the result of SignNow. The worker thread sets it and
        /// worker_RunWorkerCompleted reads it.
        /// </summary>
        public bool EstadoFirma;
        /// <summary>
        /// Status_MD ends true only when the configuration row was read and, in WEB SERVICE mode,
        /// process types exist; it decides whether the signing controls are shown.
        /// </summary>
        public bool CargaDDL = false, Status_MD;

        // Definición para los controles de estado en proceso
        public string wID, acpServer, CA_ID, SignerAC, CRL_URL;
        /// <summary>
        /// Code left by ValidityControl: empty, ERROR SEEK, ERROR ID, REVOKED, UNEXPECTED or
        /// UNEXPECTED GENERAL. buSign_Click turns each code into its own message.
        /// </summary>
        public string ValidityError;

        // Variables para rastrear una cancelación
        public string CallFromPKI;

        public bool FlagCancelProcess;
        public string wTitle, ErrorMessage, UserLog;
        public string wCompany;
        public string wOffice;

        // Define objetos para el proceso de firma
        public string ErrorSign;
        /// <summary>
        /// Runs SignNow off the UI thread. Its ProgressChanged and RunWorkerCompleted events reach
        /// the handlers below on the thread that started it, where the controls can be updated.
        /// </summary>
        public System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();

        /// <summary>
        /// Detail text from a failed chain build, a failed key identifier lookup or a failed CRL
        /// check; buSign_Click appends it to its message.
        /// </summary>
        public string DetailsError = "";

        // Define para manejo del FTP
        public bool okFTP;

        /// <summary>
        /// Reads the session values from Application.Current.Properties, loads the company list,
        /// then looks up the waiting configuration row. The result of that lookup, held in
        /// Status_MD, decides whether the signing section is shown or only the exit button. Errors
        /// in the first two stages are shown in a message box but do not stop the later stages.
        /// </summary>
        public Page_CertificatedDigitalization()
        {
            try
            {
                InitializeComponent();
                FlagCancelProcess = true;
                // Recibe la variable indicando que viene del servicio, sino indica el paquete de origen si está en task manager
                CallFromPKI = (string)Application.Current.Properties["CallFromPKI"];

                lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
                lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
                lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];

                acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];

                acpConnStr = (string)Application.Current.Properties["acpConnStr"];
                // lbVersion below shows this literal; right after that, acpVersion is replaced by
                // the value from the session properties.
                acpVersion = "appDC 2020.02.11";

                BitmapImage bitmapSiteSymbol = new BitmapImage();
                bitmapSiteSymbol.BeginInit();
                // The logo file name is appended directly to acpSiteURL, as the follow-up page
                // path is later, so the site URL must end with a separator.
                bitmapSiteSymbol.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
                bitmapSiteSymbol.EndInit();
                ImageClient.Source = bitmapSiteSymbol;

                // Relee todos los parámetros de las constantes
                lbVersion.Content = acpVersion;
                acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
                acpConnStr = (string)Application.Current.Properties["acpConnStr"];
                acpVersion = (string)Application.Current.Properties["acpVersion"];
                acpUserId = (string)Application.Current.Properties["acpUserId"];
                acpSiteFTPuser = (string)Application.Current.Properties["acpSiteFTPuser"];
                acpSiteFTPpassword = (string)Application.Current.Properties["acpSiteFTPpassword"];
                acpSiteFTPaddress = (string)Application.Current.Properties["acpSiteFTPaddress"];
                acpSiteFTPpath = (string)Application.Current.Properties["acpSiteFTPpath"];
                acpCompanyCode = (string)Application.Current.Properties["acpCompanyCode"];
                acpOfficeCode = (string)Application.Current.Properties["acpOfficeCode"];
                acpSignReason = (string)Application.Current.Properties["acpSignReason"];
                acpSignLocation = (string)Application.Current.Properties["acpSignLocation"];
                acpLocalShareFolder = (string)Application.Current.Properties["acpLocalShareFolder"];
                acpDataLocalHelper = (string)Application.Current.Properties["acpDataLocalHelper"];
                acpServer = (string)Application.Current.Properties["acpServer"];
                acpMDATA = (string)Application.Current.Properties["acpMDATA"];

                // Everything hidden here appears only at a later stage: the cancel motive after a
                // confirmed cancel, the signed count after a good upload, the combo only in
                // CONTAINER or WEB SERVICE mode, and retry after a failed upload.
                CargaDDL = false;
                lbCancelMotive.Visibility = Visibility.Hidden;
                tbCancelMotive.Visibility = Visibility.Hidden;
                buAcceptCancel.Visibility = Visibility.Hidden;
                lbFirTxt.Visibility = Visibility.Hidden;
                lbFirVal.Visibility = Visibility.Hidden;
                lbAvisoFinal.Visibility = Visibility.Hidden;
                lbContainer.Visibility = Visibility.Hidden;
                cbContainerProcType.Visibility = Visibility.Hidden;
                buReintento.Visibility = Visibility.Hidden;
            }
            catch (Exception Error)
            {
                MessageBox.Show("ERROR. Primer paso configurando el proceso de firma" + Error.Message);
            }
            // An office code of "0" labels the run as TEST. The label text also names the CRL file
            // that ValidityControl saves, for example Ambiente TEST.crl.
            if (acpOfficeCode == "0")
            { lbEnvironment.Content = "Ambiente TEST"; }
            else
            { lbEnvironment.Content = "Ambiente PRODUCTION"; }

            DataTable dt = new DataTable();
            DataTable dtDistinct;

            strDB = "SELECT idEmpresa, Nombre FROM secEmpresa ORDER BY Nombre";

            cmd = new cmDB_app();
            Cant_Param = 0;
            try
            {
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                dt = dsDB.Tables[0];
            }
            catch (Exception Error)
            {
                MessageBox.Show("ERROR. Se produjo un error leyendo secEmpresa" + Error.Message);
                // Tabla vacía con la columna que se ordena, para que la página siga cargando
                dt.Columns.Add("Nombre");
            }

            // The company combo shows names and returns idEmpresa; cbCompanySC fills cbOffice from
            // that value when a company is chosen.
            cbCompany.DisplayMemberPath = "Nombre";
            cbCompany.SelectedValuePath = "idEmpresa";

            DataView dv = dt.DefaultView;
            dv.Sort = "Nombre";
            // Taking a table after setting Sort yields a copy already ordered by name.
            dtDistinct = dv.ToTable();

            cbCompany.ItemsSource = dtDistinct.DefaultView;

            Status_MD = true;

            // Realiza un control de la tabla cynovo_ConfigDigit por si no hay ningún registro
            try
            {
                strDB = "SELECT * FROM cynovo_ConfigDigit " +
                        "WHERE cdCompany = @cdCompany AND cdOffice = @cdOffice AND cdStatus = 'WAIT'";
                cmd = new cmDB_app();
                Cant_Param = 3;
                Str_Param[0] = "@cdCompany";
                Obj_Param[0] = acpCompanyCode;
                Str_Param[1] = "@cdOffice";
                Obj_Param[1] = acpOfficeCode;
                Str_Param[2] = "@cdStatus";
                Obj_Param[2] = "WAIT";

                // Only the first WAIT row is read below. If several rows exist for the same
                // company and office, the others are not used here, but the final UPDATE or the
                // cancellation changes all of them.
                dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                // A Cant of zero is treated as no waiting batch, and the page then keeps only the
                // message and the exit button.
                if (cmd.Cant == 0)
                {
                    Status_MD = false;
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Content = "No existe ningún registro de Digitalización Certificada en espera";
                }
                else
                {
                    mdResol = dsDB.Tables[0].Rows[0]["cdResol"].ToString();
                    mdSize = dsDB.Tables[0].Rows[0]["cdSize"].ToString();
                    mdLanguage = dsDB.Tables[0].Rows[0]["cdLanguage"].ToString();
                    mdSoftwareCapture = dsDB.Tables[0].Rows[0]["cdSoftwareCapture"].ToString();
                    mdSoftwareManager = dsDB.Tables[0].Rows[0]["cdSoftwareManager"].ToString();
                    mdSignerId = dsDB.Tables[0].Rows[0]["cdSignerId"].ToString();
                    mdSignerName = dsDB.Tables[0].Rows[0]["cdSignerName"].ToString();
                    mdSignerCargo = dsDB.Tables[0].Rows[0]["cdSignerCargo"].ToString();
                    // Both fields take cdDirectoryInput, and the OutputPDFA and OutputPDFASign
                    // subfolders are expected directly inside that directory.
                    tbSignMassiveDir = dsDB.Tables[0].Rows[0]["cdDirectoryInput"].ToString();
                    ResourceShare = dsDB.Tables[0].Rows[0]["cdDirectoryInput"].ToString();

                    // Detalle de configuraciones para la firma
                    tbTSA = dsDB.Tables[0].Rows[0]["cdTSA"].ToString();
                    tbSignerAC = dsDB.Tables[0].Rows[0]["cdSignerAC"].ToString();
                    wID = dsDB.Tables[0].Rows[0]["cdIdCode"].ToString();
                    // Se saca de la Entidad Certificadora los datos para el control de revocación
                    CA_ID = dsDB.Tables[0].Rows[0]["cdCA_ID"].ToString();
                    SignerAC = dsDB.Tables[0].Rows[0]["cdSignerAC"].ToString();
                    CRL_URL = dsDB.Tables[0].Rows[0]["cdCRL_URL"].ToString();
                    // Picks the keyword mode. A value other than BASIC, CONTAINER, WEB SERVICE or
                    // OCR leaves WayType unchanged and shows no combo.
                    mdWayToKeywords = dsDB.Tables[0].Rows[0]["cdWayToKeywords"].ToString();

                    if (mdWayToKeywords == "BASIC") { WayType.Content = "Forma Básica"; }

                    if (mdWayToKeywords == "CONTAINER")
                    {
                        WayType.Content = "Almacena en Contenedor";
                        // El DropDown debe buscar los registros que utilicen este método con la codificación % #CNTR%
                        // DDL de Tipo de Procesamiento de Contenedores
                        strDB = "SELECT  docName, docContainerCode FROM cynovo_Document " +
                                "WHERE docCompany = @docCompany AND docOffice = @docOffice AND docFileType LIKE @docFileType " +
                                "ORDER BY docName DESC";

                        cmd = new cmDB_app();
                        Cant_Param = 3;
                        Str_Param[0] = "@docCompany";
                        Obj_Param[0] = acpCompanyCode;
                        Str_Param[1] = "@docOffice";
                        Obj_Param[1] = acpOfficeCode;
                        Str_Param[2] = "@docFileType";
                        Obj_Param[2] = "%#CNTR%";
                        dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

                        dt = dsDB.Tables[0];

                        cbContainerProcType.DisplayMemberPath = "docName";
                        cbContainerProcType.SelectedValuePath = "docContainerCode";

                        // The combo shows document names and returns docContainerCode, which the
                        // follow-up URL later carries as qContainerProcType. An empty result still
                        // leaves Status_MD true, and buSign_Click then refuses to sign until a
                        // container is chosen.
                        DataView dv1 = dt.DefaultView;
                        dv1.Sort = "docName";
                        dtDistinct = dv1.ToTable();

                        cbContainerProcType.ItemsSource = dtDistinct.DefaultView;

                        lbContainer.Visibility = Visibility.Visible;
                        cbContainerProcType.Visibility = Visibility.Visible;

                    }

                    if (mdWayToKeywords == "WEB SERVICE")
                    {
                        lbContainer.Content = "Tipo de Proceso";
                        WayType.Content = "Obtiene Datos por Web Service";

                        // DDL de Tipo de Procesamiento de Web Service
                        strDB = "SELECT Texto FROM secParam WHERE idParam = 1100 ORDER BY Texto DESC";

                        cmd = new cmDB_app();
                        Cant_Param = 0;
                        dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                        // With no process types, Status_MD becomes false and the signing section
                        // stays hidden.
                        if (cmd.Cant == 0)
                        {
                            Status_MD = false;
                            lbMsg.Foreground = Brushes.Red;
                            lbMsg.Content = "No existe ningún tipo de proceso para web service";
                        }
                        else
                        {
                            dt = dsDB.Tables[0];

                            // Display and value are both Texto, so the chosen text itself is what
                            // the follow-up URL carries.
                            cbContainerProcType.DisplayMemberPath = "Texto";
                            cbContainerProcType.SelectedValuePath = "Texto";

                            DataView dv1 = dt.DefaultView;
                            dv1.Sort = "Texto";
                            dtDistinct = dv1.ToTable();

                            cbContainerProcType.ItemsSource = dtDistinct.DefaultView;

                            lbContainer.Visibility = Visibility.Visible;
                            cbContainerProcType.Visibility = Visibility.Visible;



                        }
                    }

                    if (mdWayToKeywords == "OCR") { WayType.Content = "Documentos Digitalizados por OCR"; }
                }
            }
            catch (Exception Error)
            {
                // Any failure while reading the configuration, such as a missing column in the
                // row, hides the signing section.
                Status_MD = false;
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Content = "ERROR. " + Error.Message;
            }

            // Si no hay error, verifica las condiciones de las DDL para habilitar las secciones de firma
            if (Status_MD)
            {

                // PDF/A conversion runs during construction only when the session flag is
                // CALL_YES. Otherwise OutputPDFA must already hold the PDFs, because buSign_Click
                // checks that folder.
                if (CallFromPKI == "CALL_YES")
                {
                    // PDF 2 PDFA / 2 carpetas de salida para PDF/A y para Firma
                    ToPDFA();
                }

                Head2.Visibility = Visibility.Visible;
                SubHead2.Visibility = Visibility.Visible;
                tbTitle.Visibility = Visibility.Visible;
                rbProtect.Visibility = Visibility.Visible;
                rbPermission.Visibility = Visibility.Visible;
                rbProtectLow.Visibility = Visibility.Visible;
                rbProtectHigh.Visibility = Visibility.Visible;
                rbPermissionPublic.Visibility = Visibility.Visible;
                rbPermissionPrivate.Visibility = Visibility.Visible;
                lbMsg.Visibility = Visibility.Visible;
                lbProcessMessage.Visibility = Visibility.Visible;
                buSign.Visibility = Visibility.Visible;
                buCancel.Visibility = Visibility.Visible;
                buEnd.Visibility = Visibility.Hidden;

                // Carga campos vacíos
                lbMsg.Content = "";
                lbProcessMessage.Content = "";

            }
            else
            {

                Head2.Visibility = Visibility.Hidden;
                SubHead2.Visibility = Visibility.Hidden;
                tbTitle.Visibility = Visibility.Hidden;
                rbProtect.Visibility = Visibility.Hidden;
                rbPermission.Visibility = Visibility.Hidden;
                rbProtectLow.Visibility = Visibility.Hidden;
                rbProtectHigh.Visibility = Visibility.Hidden;
                rbPermissionPublic.Visibility = Visibility.Hidden;
                rbPermissionPrivate.Visibility = Visibility.Hidden;
                lbProcessMessage.Visibility = Visibility.Hidden;
                buSign.Visibility = Visibility.Hidden;
                buCancel.Visibility = Visibility.Hidden;
                lbFirTxt.Visibility = Visibility.Hidden;
                lbFirVal.Visibility = Visibility.Hidden;

                // buEnd is not hidden in this branch; it is moved to a fixed position as the way
                // out of the page.
                Canvas.SetLeft(buEnd, 456);
                Canvas.SetTop(buEnd, 411);
            }

        }

        // Control de Combo dependiente
        private void cbCompanySC(object sender, SelectionChangedEventArgs e)
        {

            // Refills the office combo each time the company changes, passing the selected
            // idEmpresa as the only parameter; offices are sorted by name and return idSucursal.
            strDB = "SELECT idSucursal, Nombre FROM secEmpresaSucursal WHERE idEmpresa = @idEmpresa ORDER BY Nombre";

            cmd = new cmDB_app();
            Cant_Param = 1;
            Str_Param[0] = "@idEmpresa";
            Obj_Param[0] = cbCompany.SelectedValue;

            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

            DataTable dt = dsDB.Tables[0];

            cbOffice.DisplayMemberPath = "Nombre";
            cbOffice.SelectedValuePath = "idSucursal";

            DataView dv = dt.DefaultView;
            dv.Sort = "Nombre";
            DataTable dtDistinct = dv.ToTable();
            cbOffice.ItemsSource = dtDistinct.DefaultView;
        }

        /// <summary>
        /// Writes a PDF/A-1b copy of every .pdf or .PDF file in the input folder into OutputPDFA
        /// and copies .txt or .TXT files next to them. Other extensions, including mixed case such
        /// as .Pdf, stay behind. Each copy keeps all its pages and gets an sRGB output intent plus
        /// author, creator and keyword metadata from the configuration row. If OutputPDFA is
        /// missing, the method returns without converting anything.
        /// </summary>
        private void ToPDFA()
        {
            // Toma los archivos de folder OUTPUT_PDFA
            string OutputPDFA = tbSignMassiveDir + @"\OutputPDFA\";

            if (!new DirectoryInfo(OutputPDFA).Exists)
            {
                lbMsg.Visibility = Visibility.Visible;
                lbMsg.Content = "El directorio de output para el formato PDF/A no existe.";
                return;
            }

            // Only the top level of the input folder is scanned; subfolders such as OutputPDFA are
            // not entered.
            DirectoryInfo dirBF = new DirectoryInfo(tbSignMassiveDir);
            FileInfo[] fileBF = dirBF.GetFiles("*.*");

            foreach (FileInfo items in fileBF)
            {
                if ((items.Extension == ".pdf") | (items.Extension == ".PDF"))
                {
                    PdfReader reader = new PdfReader(items.FullName);
                    // The new document starts with page 1's size, and the pages imported below
                    // keep their own sizes.
                    Document document = new Document(reader.GetPageSize(1));

                    // FileMode.Create overwrites a copy with the same name that an earlier run
                    // left behind.
                    PdfCopy writer = new PdfCopy(document, new FileStream(OutputPDFA + items.Name, FileMode.Create));

                    // Conformidad PDF/A-1b
                    writer.PDFXConformance = PdfWriter.PDFA1B;

                    document.Open();
                    // PDF/A-1b no admite flujos de objetos: se comprime cada flujo, sin compresión completa
                    writer.CompressionLevel = PdfStream.BEST_COMPRESSION;

                    // PDF/A needs an output intent. This one names sRGB and embeds the ICC profile
                    // read from a fixed local path, so that file must be present; an exception
                    // here is caught neither in ToPDFA nor in the constructor that calls it.
                    PdfDictionary outi = new PdfDictionary(PdfName.OUTPUTINTENT);
                    outi.Put(PdfName.OUTPUTCONDITIONIDENTIFIER, new PdfString("sRGB IEC61966-2.1"));
                    outi.Put(PdfName.INFO, new PdfString("sRGB IEC61966-2.1"));
                    outi.Put(PdfName.S, PdfName.GTS_PDFA1);
                    PdfICCBased ib = new PdfICCBased(ICC_Profile.GetInstance(@"C:\MQ_CynoVo\sRGB_IEC61966-2-1_black_scaled.icc"));
                    ib.Remove(PdfName.ALTERNATE);
                    outi.Put(PdfName.DESTOUTPUTPROFILE, writer.AddToBody(ib).IndirectReference);
                    writer.ExtraCatalog.Put(PdfName.OUTPUTINTENTS, new PdfArray(outi));

                    // Loop through all pages. GetImportedPage parameters are: reader, page number
                    for (int k = 1; k < reader.NumberOfPages + 1; ++k)
                    {
                        writer.AddPage(writer.GetImportedPage(reader, k));
                    }

                    string MetaDataAuthor;
                    // Eight configuration values are joined with single spaces in this order, so
                    // an empty value leaves two spaces next to each other in the keywords.
                    MetaDataAuthor = mdSize + " " + mdLanguage + " " + mdSoftwareCapture + " " + mdSoftwareManager + " " + 
                        mdSignerId + " " + mdSignerName + " " + mdSignerCargo + " " + tbSignerAC;

                    document.AddAuthor(mdSignerName);
                    document.AddCreator(mdSoftwareCapture);
                    document.AddProducer();
                    document.AddKeywords(MetaDataAuthor);

                    // XMP metadata is generated from the info set above; PDF/A-1b expects it
                    // alongside the document info.
                    writer.CreateXmpMetadata();
                    // Closing the document finishes the copy and its output file; the source
                    // reader is closed afterwards.
                    document.Close();

                    reader.Close();
                }

                else if ((items.Extension == ".txt") | (items.Extension == ".TXT"))
                {
                    // Text files are carried along unchanged. One left in OutputPDFA by an unfinished
                    // earlier run is replaced, as the PDFs are.
                    items.CopyTo(OutputPDFA + items.Name, true);
                }
            }



        }

        /// <summary>
        /// Checks the selections and folders, finds the signer's certificate, validates it with
        /// ValidityControl and, if it has a private key, hides the buttons and starts the worker.
        /// Every failure stops with a message. Only CONTAINER mode requires a combo selection here.
        /// </summary>
        private void buSign_Click(object sender, EventArgs e)
        {
            // Inicia el botón, evaluando los filtros de combo en los que se trabaja

            if (cbCompany.SelectedIndex == -1 | cbOffice.SelectedIndex == -1)
            { lbMsg.Visibility = Visibility.Visible; lbMsg.Content = "Debe seleccionar una empresa y sucursal para codificar los documentos"; }
            else if (mdWayToKeywords == "CONTAINER" & cbContainerProcType.SelectedIndex == -1)
            { lbMsg.Visibility = Visibility.Visible; lbMsg.Content = "Si la forma de procesar palabras claves es por contenedor, debe seleccionar uno"; }
            else
            {
                pTSA = tbTSA;
                lbMsg.Visibility = Visibility.Hidden;

                // The signed-output folder must exist before any work starts, because SignNow
                // writes into it.
                if (!new DirectoryInfo(tbSignMassiveDir + @"\OutputPDFAsign").Exists)
                {
                    lbMsg.Visibility = Visibility.Visible;
                    lbMsg.Content = "El directorio para los PDF/A firmados no existe.";
                    return;
                }

                // At least one .pdf or .PDF file in OutputPDFA is required; text files alone do
                // not count.
                DirectoryInfo Dir_PDFA = new DirectoryInfo(tbSignMassiveDir + @"\OutputPDFA\");
                FileInfo[] Files_PDFA = Dir_PDFA.GetFiles("*.*");
                bool hayPDF = false;
                foreach (FileInfo items in Files_PDFA)
                {
                    if (items.Extension == ".PDF" | items.Extension == ".pdf")
                    { hayPDF = true; }
                }
                if (hayPDF == false)
                {
                    lbMsg.Visibility = Visibility.Visible;
                    lbMsg.Content = "No hay documentos PDF en el directorio.";
                    return;
                }

                // Comienza con la lógica habitual de firma electrónica
                bool wFoundCert = false;
                // Searches the current user's personal store for certificates from the issuer
                // named in the configuration; validOnly set to true leaves out certificates the
                // platform does not count as valid.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindByIssuerName, tbSignerAC, true);
                store.Close();

                // Subjects are stored by collection index so that the loop below can map a match
                // back to its collection entry.
                string[,] participante = new string[collection.Count, 1];
                foreach (var cert in collection)
                {
                    participante[collection.IndexOf(cert), 0] = cert.Subject;
                }

                int ix = 0;

                // A certificate is chosen when one comma-separated part of its subject holds
                // SERIALNUMBER and contains the trimmed signer id. The test is containment, not
                // equality, and a later match replaces an earlier one. For example, the subject
                // CN=Signer, SERIALNUMBER=111, C=XX matches signer id 111.
                for (int i = 0; i < collection.Count; i++)
                {
                    string[] NameParser = participante[i, 0].Split(',');
                    for (int j = 0; j < NameParser.Length; j++)
                    {
                        if (NameParser[j].Contains("SERIALNUMBER") && NameParser[j].Contains(mdSignerId.Trim()))
                        {
                            wFoundCert = true;
                            ix = i;
                        }
                    }
                }

                if (wFoundCert)
                {
                    certSelected = new X509Certificate2(collection[ix].Handle);

                    // The chain, the issuer key identifier and revocation are all checked before
                    // the private key is looked at.
                    if (ValidityControl(certSelected))
                    {
                        if (certSelected.HasPrivateKey)
                        {
                            UserLog = lbLoginName.Content.ToString();
                            // The title is captured now because the completion handler reads
                            // wTitle after the worker finishes.
                            wTitle = tbTitle.Text;

                            // Da permiso para intentar firmar, y entra al proceso una vez que se selecciona el certificado
                            // No permite error, por eso HIDDEN
                            buSign.Visibility = Visibility.Hidden;
                            buCancel.Visibility = Visibility.Hidden;
                            wSelectedCert = true;

                            signIssuer = certSelected.Issuer;
                            lbProcessMessage.Visibility = Visibility.Visible;
                            lbProcessMessage.Content = "";

                            // Handlers are attached each time the worker starts. buSign is hidden
                            // just before this, and nothing in this page shows it again, so the
                            // worker starts once per page.
                            worker.WorkerSupportsCancellation = true;
                            worker.WorkerReportsProgress = true;
                            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
                            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
                            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);

                            // Start the asynchronous operation.
                            worker.RunWorkerAsync();
                            return;
                        }
                        else
                        {
                            wSelectedCert = false;
                            MessageBox.Show("El certificado encontrado no posee clave privada");
                            return;
                        }
                    }
                    else
                    {
                        // The codes are tested one after another. Only ERROR SEEK returns
                        // explicitly; the others reach the end of the method.
                        if (ValidityError == "ERROR ID")
                        {
                            wSelectedCert = false;
                            MessageBox.Show("El certificado no pertenece a la AC declarada en la Metadata");

                        }
                        if (ValidityError == "REVOKED")
                        {
                            wSelectedCert = false;
                            MessageBox.Show("El certificado se encuentra revocado");
                        }
                        if (ValidityError == "UNEXPECTED")
                        {
                            wSelectedCert = false;
                            MessageBox.Show("Error buscando estado de revocación. " + DetailsError);
                        }

                        if (ValidityError == "UNEXPECTED GENERAL")
                        {
                            wSelectedCert = false;
                            MessageBox.Show("Error inesperado general, buscando validar el certificado");
                        }

                        if (ValidityError == "ERROR SEEK")
                        {
                            wSelectedCert = false;
                            MessageBox.Show("Error cadena de certificados. " + DetailsError);
                            return;
                        }
                    }
                }
                else
                {
                    // No certificate from that issuer carries the signer id, so nothing is signed.
                    wSelectedCert = false;
                    MessageBox.Show("La persona que intenta firmar no posee un certificado a su nombre");
                    return;
                }

            }
        }

        /// <summary>
        /// Returns true only when three checks pass in order. First, the chain builds with online
        /// revocation checking for every element. Second, the chain certificate whose first subject
        /// part, without CN=, equals SignerAC has a subject key identifier equal to CA_ID; a chain
        /// with no such certificate passes this check. Third, the configured CRL does not list the
        /// certificate. The CRL stage runs only if the first two passed.
        /// </summary>
        public bool ValidityControl(X509Certificate2 cert)
        {
            bool retorno = true;
            string strIssuerD = "";
            // The false argument builds the chain in the current user's context.
            X509Chain chain = new X509Chain(false);
            try
            {
                ValidityError = "";
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                // A chain that does not build (expired, untrusted, broken or revoked) rejects the
                // certificate. Revocation is checked online for every element of the chain.
                if (!chain.Build(cert))
                {
                    retorno = false;
                    ValidityError = "ERROR SEEK";
                    // Only the text of the first status entry is kept as detail.
                    DetailsError = chain.ChainStatus[0].StatusInformation;
                }
            }
            catch (Exception Error)
            {
                retorno = false;
                ValidityError = "UNEXPECTED GENERAL";
                MessageBox.Show("ERROR GENERAL. " + Error.Message);
            }

            try
            {
                // Runs whether or not Build succeeded, over whatever elements the chain holds.
                foreach (X509ChainElement chainItem in chain.ChainElements)
                {
                    strIssuerD = chainItem.Certificate.Subject;

                    char[] charSeparators = new char[] { ',' };
                    string[] subjectParts = strIssuerD.Split(charSeparators);
                    for (int i = 0; i < subjectParts.Length; i++)
                    {
                        if (subjectParts[i].Contains("CN=") && subjectParts[0].Replace("CN=", "").Trim() == SignerAC)
                        {
                            // SubjectKeyIdentifier gives hex text, which is lowercased before the
                            // comparison, so CA_ID must be stored as lowercase hex. A certificate
                            // without that extension gives null here, and the exception that
                            // follows is reported as ERROR SEEK.
                            if (((X509SubjectKeyIdentifierExtension)(chainItem.Certificate.Extensions[Org.BouncyCastle.Asn1.X509.X509Extensions.SubjectKeyIdentifier.Id])).SubjectKeyIdentifier.ToLower() != CA_ID)
                            {
                                retorno = false;
                                ValidityError = "ERROR ID";
                            }
                        }
                    }
                }

            }
            catch (Exception Error)
            {
                retorno = false;
                ValidityError = "ERROR SEEK";
                DetailsError = Error.Message;
            }


            if (retorno)
            {
                try
                {
                    // Control de revocación con Bouncy Castle
                    var bouncyCert = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.GetRawCertData());

                    // The CRL is downloaded into the shared folder under a name taken from the
                    // environment label, replacing an earlier copy, and is then parsed with Bouncy
                    // Castle. Any network, file or parse failure gives UNEXPECTED.
                    Uri urlCRL = new Uri(CRL_URL);
                    WebClient webClient = new WebClient();
                    webClient.DownloadFile(urlCRL, ResourceShare + @"\" + lbEnvironment.Content + ".crl");

                    var engineCRL = new Org.BouncyCastle.X509.X509CrlParser().ReadCrl(File.ReadAllBytes(ResourceShare + @"\" + lbEnvironment.Content + ".crl"));
                    // Looks the signer's certificate up in the downloaded list; a match gives
                    // REVOKED.
                    var isRevoked = engineCRL.IsRevoked(bouncyCert);

                    if (isRevoked)
                    {
                        retorno = false;
                        ValidityError = "REVOKED";
                    }

                }
                catch (Exception Error)
                {
                    retorno = false;
                    ValidityError = "UNEXPECTED";
                    DetailsError = Error.Message;
                }
            }

            return retorno;
        }


        // Métodos asincronicos para manejo de la firma en modo asincrono, permitiendo el control del proceso
        // Métodos para controlar el proceso de firma
        public void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. An exception from SignNow ends the work and reaches
            // worker_RunWorkerCompleted in e.Error, with EstadoFirma left as it was.
            EstadoFirma = SignNow(certSelected);
        }

        public void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // For example, ReportProgress(50, text) shows Completado 50% followed by the text.
            lbProcessMessage.Content = "Completado " + e.ProgressPercentage + "% " + e.UserState;
        }

        /// <summary>
        /// Runs on the UI thread after SignNow. On success it zips OutputPDFASign into Digit.zip,
        /// uploads it through the batch script and judges the upload from the script's log. A good
        /// upload leads to the follow-up page, the DONE update, the log and audit rows, and emptied
        /// folders; a bad one offers retry or cancel. A failed signing only reports ErrorSign and
        /// shows buEnd.
        /// </summary>
        public void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (EstadoFirma)
            {
                // ENVÍA POR FTP EL RESULTADO

                // Comprime los PDF firmados
                String ZipFolder = tbSignMassiveDir + @"\OutputPDFASign\";
                // Get inventory of files and loads into an array
                DirectoryInfo ZDirectoryInfo = new DirectoryInfo(ZipFolder);
                // Everything in the signed folder goes into the zip, both the signed PDFs and the
                // copied text files.
                FileInfo[] SOPDF = ZDirectoryInfo.GetFiles("*.*");

                // Recorre todo el folder para envialr cada uno de los archivos a procesar
                string[] nombre_archivos = new string[9000];
                // nombre_archivos holds up to 9000 names; a folder with more files raises
                // IndexOutOfRangeException inside this handler.
                int c_ter = 0;
                foreach (FileInfo items in SOPDF)
                {
                    nombre_archivos[c_ter] = items.FullName;
                    c_ter++;
                }

                string[] inventario = new string[c_ter];

                int c_ter_inv = 0;

                // Names were stored from index 0 with no gaps, so copying the non-null entries in
                // order gives the first c_ter names. For 3 files, slots 0 to 2 are copied and the
                // other 8997 are skipped.
                foreach (string Item in nombre_archivos)
                {
                    if (nombre_archivos[c_ter_inv] != null)
                    {
                        inventario[c_ter_inv] = nombre_archivos[c_ter_inv];
                        c_ter_inv = c_ter_inv + 1;
                    }
                }

                using (ZipFile zip = new ZipFile())
                {
                    // The false argument drops the folder structure, and the empty path puts every
                    // file at the root of the archive.
                    zip.AddFiles(inventario, false, "");
                    zip.Save(ZipFolder + "Digit.zip");
                }



                // Blanquea el LOG para el comando
                try
                {
                    // The log is deleted before the upload so that the check below reads only this
                    // run's output; if no log exists afterwards, the upload counts as failed.
                    FileInfo fiArch = new FileInfo(@"c:\MQ_CynoVo\rs_log.log");
                    if (fiArch.Exists)
                    {
                        fiArch.Delete();
                    }

                }
                catch (Exception Error)
                {
                    MessageBox.Show("Hay problemas con el control LOG. " + Error.Message);
                }

                // Envía los archivos vía upLoad FTP
                // Este código es para WinScp de OpenSource Freeware
                try
                {
                    // Prepara los parámetros para la ejecución del comando CD
                    string pSource = "";
                    string pSiteRoot = "";
                    string pRemote = "";
                    // In localConn mode the fields themselves are overwritten, so buReintento
                    // reuses the anonymous values.
                    if (acpServer == "localConn")
                    {
                        acpSiteFTPuser = "anonymous";
                        acpSiteFTPpassword = "anonymous@domain.com";
                    }

                    pSource = ZipFolder + "Digit.zip";
                    pSiteRoot = @"Files_Site//ZIP//CertDigit//";
                    pRemote = acpSiteFTPaddress + acpSiteFTPpath + pSiteRoot;
                    // The batch receives two arguments: an ftp URL with the user and password
                    // placed before the remote path, and the local zip path. The remote part is
                    // the address, then the path, then the fixed Files_Site folder chain, joined
                    // with no separator added.
                    process = Process.Start("cmd.exe", "/c c:\\MQ_CynoVo\\RS_upLoad.BAT " + "ftp://" + acpSiteFTPuser + ":" + acpSiteFTPpassword + "@" + pRemote + " " + pSource);
                }
                catch (Exception Error)
                {
                    MessageBox.Show("Hay problemas con el comando winSCP" + Error.Message);
                }

                // Polls until the batch exits, since the log is complete only after that.
                do
                {
                } while (!process.HasExited);

                // Corrobora el log para verificar contenidos míninos en el resultado final
                try
                {
                    System.IO.StreamReader objReader = new System.IO.StreamReader(@"c:\MQ_CynoVo\rs_log.log");
                    string Data = objReader.ReadToEnd();
                    objReader.Close();

                    // Any of these case-sensitive phrases anywhere in the log marks the upload as
                    // failed; a log without them counts as success.
                    if ((Data.Contains("lost")) | (Data.Contains("failed")) | (Data.Contains("cannot")) | (Data.Contains("No file matching")))
                    {
                        MessageBox.Show("ERROR. Se han detectado problemas en el FTP",
                                        "DIGITALIZACIÓN CERTIFICADA");

                        okFTP = false;
                    }
                    else
                    {
                        MessageBox.Show("El proceso FTP para subir los archivos a Web, finalizó correctamente.",
                                        "DIGITALIZACIÓN CERTIFICADA");

                        // Prepara para verificar dónde debe tomar los PDF
                        okFTP = true;
                    }
                }
                catch (Exception Error)
                {
                    MessageBox.Show("FTP. Hay problemas con el comando objReader" + Error.Message);
                    okFTP = false;
                }

                if (okFTP)
                {
                    try
                    {
                        string WebParam_protect = "", WebParam_permission = "";

                        // An unchecked low option gives H and an unchecked public option gives PR,
                        // so with neither radio button checked the URL carries H and PR.
                        if (rbProtectLow.IsChecked == true) { WebParam_protect = "L"; }
                        else { WebParam_protect = "H"; }

                        if (rbPermissionPublic.IsChecked == true) { WebParam_permission = "PU"; }
                        else { WebParam_permission = "PR"; }

                        // The selections are read again here; an empty combo throws, and the catch
                        // below reports it.
                        wCompany = cbCompany.SelectedValue.ToString();
                        wOffice = cbOffice.SelectedValue.ToString();

                        // Only wTitle is escaped in the follow-up URL below, which opens with the
                        // default handler; the other query values are added as they are.
                        string WebP_ProcType = "";

                        // The process type is sent only in CONTAINER and WEB SERVICE mode; the
                        // other modes send an empty value.
                        if (mdWayToKeywords == "CONTAINER") { WebP_ProcType = cbContainerProcType.SelectedValue.ToString(); }
                        if (mdWayToKeywords == "WEB SERVICE") { WebP_ProcType = cbContainerProcType.SelectedValue.ToString(); }

                        // Realiza el llamado al afterpost final
                        Process.Start(acpSiteURL + "Gestion/CynovoF22DC.aspx?qsu=" + lbLoginName.Content.ToString() +
                                                    "&qTitle=" + Uri.EscapeDataString(wTitle) +
                                                    "&qProtect=" + WebParam_protect +
                                                    "&qPermission=" + WebParam_permission +
                                                    "&qDC_ID=" + wID + "&qCompany=" + wCompany + "&qOffice=" + wOffice +
                                                    "&qWayType=" + mdWayToKeywords + "&qContainerProcType=" + WebP_ProcType);

                        // Actualiza control para log y registro para los flags y las tablas
                        strDB = "UPDATE cynovo_ConfigDigit SET cdStatus = 'DONE' " +
                                "WHERE cdCompany = @cdCompany AND cdOffice = @cdOffice AND cdStatus = @cdStatus";

                        // Marks every WAIT row for the configured company and office as DONE,
                        // using the session codes and not the combo selections. This closes the
                        // batch the constructor found.
                        cmd = new cmDB_app();
                        Cant_Param = 3;
                        Str_Param[0] = "@cdCompany";
                        Obj_Param[0] = acpCompanyCode;
                        Str_Param[1] = "@cdOffice";
                        Obj_Param[1] = acpOfficeCode;
                        Str_Param[2] = "@cdStatus";
                        Obj_Param[2] = "WAIT";
                        cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

                        // The PDF count is scaled just before logging: 4 PDFs are logged as 4096.
                        Total_PDFsigned = Total_PDFsigned * 1024;

                        cynovo_AppLogTraffic log = new cynovo_AppLogTraffic();
                        log.Log_File(acpCompanyCode, acpOfficeCode, lbLoginName.Content.ToString(),
                                     "DIGIT.CERTIFIED", "ID: " + wID + ". Proceso Terminado", "", Total_PDFsigned);

                        // Inserta en cynovo_TrustAudit
                        string strTADate = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') +
                                           DateTime.Now.Day.ToString().PadLeft(2, '0') + " " +
                                           DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" + DateTime.Now.Minute.ToString().PadLeft(2, '0');

                        // The availability date is today's date five years ahead (29 February gives
                        // 28 February), written as yyyyMMdd without a time.
                        DateTime dateAvail = DateTime.Now.AddYears(5);
                        string strTADateAvail = dateAvail.Year.ToString() + dateAvail.Month.ToString().PadLeft(2, '0') +
                                                dateAvail.Day.ToString().PadLeft(2, '0');

                        // Segundo bloque de trazabilidad - Total de controles de Seguridad de 8 bloques en Documentos en CynoVo v3 (to Legacy XML)

                        set_8_Document = new object[8];

                        // Slot 0 is local time written as yyyyMMdd HH:mm, 14 characters, built
                        // from the padded parts above.
                        set_8_Document[0] = strTADate;
                        set_8_Document[1] = "SIGN_DSC";
                        set_8_Document[2] = "A"; // Automático
                        set_8_Document[3] = lbLoginName.Content.ToString();

                        set_8_Document[4] = signIssuer;
                        // Slot 4 keeps at most 25 characters of the issuer and slot 6 at most 50;
                        // a 60-character issuer is cut to 25 and to 50, and a shorter one is kept
                        // whole.
                        if (signIssuer.Length > 25) { set_8_Document[4] = signIssuer.Substring(0, 25); }

                        set_8_Document[5] = strTADateAvail;

                        set_8_Document[6] = signIssuer;
                        if (signIssuer.Length > 50) { set_8_Document[6] = signIssuer.Substring(0, 50); }

                        set_8_Document[7] = "Digitalización Certificada";

                        cmInsertElement_app insertAudit = new cmInsertElement_app();
                        // The eight values are inserted in slot order into cynovo_TrustAudit.
                        insertAudit.Insert_Element(acpConnStr, set_8_Document, "cynovo_TrustAudit", set_8_Document.Length);

                        // Vacia los directorios de Input/Output
                        DirectoryInfo dirBF_In = new DirectoryInfo(tbSignMassiveDir);
                        // All three folders, input included, are emptied only after the update,
                        // the log and the audit insert succeed; an exception earlier leaves the
                        // files in place.
                        foreach (FileInfo item in dirBF_In.GetFiles("*.*")) { item.Delete(); }

                        DirectoryInfo dirBF_OutA = new DirectoryInfo(tbSignMassiveDir + @"\OutputPDFA\");
                        foreach (FileInfo item in dirBF_OutA.GetFiles("*.*")) { item.Delete(); }

                        DirectoryInfo dirBF_OutASign = new DirectoryInfo(tbSignMassiveDir + @"\OutputPDFASign\");
                        foreach (FileInfo item in dirBF_OutASign.GetFiles("*.*")) { item.Delete(); }

                        ErrorMessage = "Proceso Completado Correctamente";
                        lbProcessMessage.Content = ErrorMessage;
                        lbFirTxt.Visibility = Visibility.Visible;
                        lbFirVal.Visibility = Visibility.Visible;
                        lbAvisoFinal.Visibility = Visibility.Visible;
                        lbFirVal.Content = Convert.ToString(Cant_Firmados);
                        buEnd.Visibility = Visibility.Visible;
                    }
                    catch (Exception Error)
                    {
                        // An exception here stops the remaining closing steps. Steps already done,
                        // such as the DONE update, stay in effect, and buEnd stays hidden.
                        MessageBox.Show("ERROR PROCESO FINAL. " + Error.Message);
                    }

                }
                else
                {
                    // The zip stays in OutputPDFASign, so the retry uploads it without signing
                    // again.
                    ErrorMessage = "Proceso completado con errores de FTP. Por favor, intente un reproceso";
                    lbProcessMessage.Content = ErrorMessage;
                    lbProcessMessage.Foreground = Brushes.Red;

                    buReintento.Visibility = Visibility.Visible;
                    buCancel.Visibility = Visibility.Visible;

                    buCancel.IsEnabled = true;
                    Canvas.SetLeft(buReintento, 456);
                    buEnd.Visibility = Visibility.Hidden;
                    return;
                }

            }
            else
            {
                // ErrorSign already holds the last signing error; an exception from the worker
                // replaces it.
                wSelectedCert = false;
                // Una excepción de SignNow llega aquí en e.Error
                if (e.Error != null) { ErrorSign = e.Error.Message; }
                MessageBox.Show("ERROR AL FIRMAR. " + ErrorSign);

                buEnd.Visibility = Visibility.Visible;
            }

        }

        // Métodos para firma ASINCRONICA en C# Utilizando S022
        private bool SignNow(X509Certificate2 certSelected)
        {
            // Signs each PDF in OutputPDFA into OutputPDFASign under the same name using
            // SignerPDF.SignHashed, then copies the text files across. A result other than OK
            // stops the loop and makes the method return false. An exception fails only that file:
            // the loop goes on to the next file and the method still returns false. Each file is
            // logged before its progress is reported.
            bool retorno = true;
            ErrorSign = "";
            // Exporta el certificado
            X509Certificate2 cert = new X509Certificate2(certSelected.Handle);

            Byte[] rawBytes = cert.RawData;
            X509Certificate2 securecert = new X509Certificate2(new X509Certificate2(rawBytes, "", X509KeyStorageFlags.UserKeySet));
            securecert.PrivateKey = cert.PrivateKey;

            // Separa la ruta de los archivos de Salida y de Entrada
            String SourcePath = ResourceShare + @"\OutputPDFA\";
            String DestPath = ResourceShare + @"\OutputPDFASign\";

            string SignReason = acpSignReason;
            string SignLocation = acpSignLocation;

            // Determinación del procentaje de llenado
            DirectoryInfo dirMax = new DirectoryInfo(SourcePath);
            // CantMax counts every file in the folder, text files too. The loop body runs only
            // when a PDF exists, so CantMax is never zero where it divides. With 4 files of which
            // 2 are PDFs, progress reads 25 and then 50.
            int CantMax = dirMax.GetFiles().Length;

            FileInfo[] arrfileinfos = dirMax.GetFiles("*.PDF");

            // Contros de aumento de los PDFs procesados para Log
            Total_PDFsigned = arrfileinfos.Length;

            int i = 0;
            foreach (FileInfo file in arrfileinfos)
            {
                // ACTIVITY LOG - Informa que se procesará
                string strPart2 = "ID: " + wID + ". IN-" + file.Name;
                // The log text is cut to 50 characters, so a long file name loses its end.
                if (strPart2.Length > 50) strPart2 = strPart2.Substring(0, 50);

                try
                {
                    cynovo_AppLogTraffic log = new cynovo_AppLogTraffic();
                    log.Log_File(acpCompanyCode, acpOfficeCode, UserLog, "DIGIT.CERTIFIED",
                        strPart2, "OK", 0);
                }
                catch (Exception Error)
                {
                    // A logging failure is shown but does not skip the file.
                    MessageBox.Show("ERROR ActivityLog. " + Error.Message);
                }

                i = i + 1;

                porc = (i * 100) / CantMax;
                // ReportProgress works only because buSign_Click set WorkerReportsProgress before
                // starting the worker.
                worker.ReportProgress(porc, "Firmando los documentos");

                try
                {
                    string source_file, dest_file, tmpfn;

                    tmpfn = file.Name; //Toma solo el nombre del archivo
                    source_file = SourcePath + "\\" + tmpfn;

                    dest_file = DestPath + "\\" + tmpfn;

                    // Firma con el certificado seleccionado
                    SignerPDF signerPDF = new SignerPDF();

                    string wError = signerPDF.SignHashed(source_file, dest_file, certSelected, SignReason, SignLocation, "A4BR", "", pTSA, 1);

                    // Only the exact string OK counts as success; any other value is taken as the
                    // error text.
                    if (wError != "OK")
                    {
                        MessageBox.Show("ERROR. " + wError);
                        ErrorSign = wError;
                        retorno = false;
                        // i was incremented before signing, so after this break Cant_Firmados
                        // includes the failed file.
                        break;
                    }

                }
                catch (Exception Error)
                {
                    MessageBox.Show("Error en el proceso de firma " + Error.Message);
                    ErrorSign = Error.Message;
                    retorno = false;
                }
            }

            // Controla los TXT
            arrfileinfos = dirMax.GetFiles("*.TXT");
            // Text files are copied even after a failed signing, replacing copies with the same
            // name.
            foreach (FileInfo file in arrfileinfos)
            { file.CopyTo(DestPath + file.Name, true); }

            Cant_Firmados = i;
            return retorno;
        }

        //MÉTODO DE CANCELACIÓN
        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling takes two steps. This confirmation disables both buttons and shows the
            // motive box, and buAcceptCancel_Click records the cancellation. Answering No changes
            // nothing.
            if (MessageBox.Show("Seguro de cancelar el proceso",
                                "DIGITALIZACIÓN CERTIFICADA",
                                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                buSign.IsEnabled = false;
                buCancel.IsEnabled = false;
                lbCancelMotive.Visibility = Visibility.Visible;
                tbCancelMotive.Visibility = Visibility.Visible;
                buAcceptCancel.Visibility = Visibility.Visible;
            }
        }

        //MÉTODO DE ACEPTACIÓN DE CANCELACIÓN
        private void buAcceptCancel_Click(object sender, RoutedEventArgs e)
        {
            // A motive is required, and empty text only shows a message while the page stays. Text
            // made only of spaces still counts as a motive.
            if (tbCancelMotive.Text != "")
            {
                try
                {
                    // The motive is cut to 100 characters, and the box itself then shows the
                    // shortened text.
                    if (tbCancelMotive.Text.Length > 100) { tbCancelMotive.Text = tbCancelMotive.Text.Substring(0, 100); }

                    // Marks the WAIT rows for the configured company and office as CANCEL with the
                    // user and the motive, so the constructor no longer finds them.
                    strDB = "UPDATE cynovo_ConfigDigit SET cdStatus = 'CANCEL', " +
                        "cdUser = @cdUser, " +
                        "cdCancelMotive = @cdCancelMotive " +
                        "WHERE cdCompany = @cdCompany AND cdOffice = @cdOffice AND cdStatus = @cdStatus";
                    cmd = new cmDB_app();
                    Cant_Param = 5;
                    Str_Param[0] = "@cdCompany";
                    Obj_Param[0] = acpCompanyCode;
                    Str_Param[1] = "@cdOffice";
                    Obj_Param[1] = acpOfficeCode;
                    Str_Param[2] = "@cdStatus";
                    Obj_Param[2] = "WAIT";
                    Str_Param[3] = "@cdUser";
                    Obj_Param[3] = lbLoginName.Content.ToString();
                    Str_Param[4] = "@cdCancelMotive";
                    Obj_Param[4] = tbCancelMotive.Text;
                    cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                    lbMsg.Foreground = Brushes.Green;
                    lbMsg.Content = "El proceso ha sido cancelado, dejando pistas de auditoría.";

                    cynovo_AppLogTraffic log = new cynovo_AppLogTraffic();
                    log.Log_File(acpCompanyCode, acpOfficeCode, lbLoginName.Content.ToString(), "DIGIT.CERTIFIED",
                                  "ID: " + wID + ". Cancelado por el usuario", "", 0);

                }
                catch (Exception Error)
                {
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Content = "(A) Error actualizando datos de Referencia. " + Error.Message;
                }


                // Borra Archivos en carpetas
                try
                {
                    // Only the two output folders are emptied; the input folder keeps its files.
                    DirectoryInfo dirBF_OutputPDFA = new DirectoryInfo(tbSignMassiveDir + @"\OutputPDFA\");
                    foreach (FileInfo items in dirBF_OutputPDFA.GetFiles("*.*"))
                    { items.Delete(); }

                    DirectoryInfo dirBF_OutputPDFASign = new DirectoryInfo(tbSignMassiveDir + @"\OutputPDFASign\");
                    foreach (FileInfo items in dirBF_OutputPDFASign.GetFiles("*.*"))
                    { items.Delete(); }

                }
                catch (Exception Error)
                {
                    lbMsg.Foreground = Brushes.Red;
                    lbMsg.Content = "(B) Error borrando carpetas de trabajo. " + Error.Message;
                }


                // The page navigates away whether or not the update and the deletion above
                // succeeded.
                System.Uri myUri = new Uri("Page_Principal.xaml", UriKind.Relative);
                this.NavigationService.Navigate(myUri);
            }
            else
            {
                lbMsg.Foreground = Brushes.Red;
                lbMsg.Content = "Para cancelar el proceso, debe colocar un motivo auditable.";

            }
        }

        // Evento de salida
        public void gfOut(object sender, RoutedEventArgs e)
        {
            // FlagCancelProcess is only ever set to true, so this exit always refuses. Leaving
            // goes through Finalizar or a confirmed cancellation.
            if (FlagCancelProcess) { MessageBox.Show("Proceso en curso. No puede abandonar la sesión, debe continuar o anular", "DIGITALIZACIÓN CERTIFICADA"); }
            else { Application.Current.Shutdown(); }
        }

        /// <summary>
        /// Goes back to the main page without changing the configuration row.
        /// </summary>
        private void buEnd_Click(object sender, RoutedEventArgs e)
        {
            System.Uri myUri = new Uri("Page_Principal.xaml", UriKind.Relative);
            this.NavigationService.Navigate(myUri);
        }

        /// <summary>
        /// Opens a fixed help page with the system's default handler.
        /// </summary>
        private void buUnderstand_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.docsign.example/mqST/stPermisson.html");
        }

        /// <summary>
        /// Repeats the upload and closing steps for the Digit.zip already in OutputPDFASign,
        /// without zipping or signing again. If the upload fails a second time, the retry button is
        /// hidden and cancelling is the way left.
        /// </summary>
        private void buReintento_Click(object sender, RoutedEventArgs e)
        {
            // Corre la misma logica que FTP en point worker.worker_RunWorkerCompleted

            // Blanquea el LOG para el comando
            try
            {
                FileInfo fiArch = new FileInfo(@"c:\MQ_CynoVo\rs_log.log");
                if (fiArch.Exists)
                {
                    fiArch.Delete();
                }

            }
            catch (Exception Error)
            {
                MessageBox.Show("Hay problemas con el control LOG. " + Error.Message);
            }

            // Envía los archivos vía upLoad FTP
            // Este código es para WinScp de OpenSource Freeware
            try
            {
                // Prepara los parámetros para la ejecución del comando CD
                string pSource = "";
                string pSiteRoot = "";
                string pRemote = "";
                if (acpServer == "localConn")
                {
                    acpSiteFTPuser = "anonymous";
                    acpSiteFTPpassword = "anonymous@domain.com";
                }

                // This is the same file as ZipFolder plus Digit.zip in the completion handler.
                pSource = tbSignMassiveDir + @"\OutputPDFASign\" + "Digit.zip";
                pSiteRoot = @"Files_Site//ZIP//CertDigit//";
                pRemote = acpSiteFTPaddress + acpSiteFTPpath + pSiteRoot;
                process = Process.Start("cmd.exe", "/c c:\\MQ_CynoVo\\RS_upLoad.BAT " + "ftp://" + acpSiteFTPuser + ":" + acpSiteFTPpassword + "@" + pRemote + " " + pSource);
            }
            catch (Exception Error)
            {
                MessageBox.Show("Hay problemas con el comando winSCP" + Error.Message);
            }

            do
            {
            } while (!process.HasExited);

            // Corrobora el log para verificar contenidos míninos en el resultado final
            try
            {
                System.IO.StreamReader objReader = new System.IO.StreamReader(@"c:\MQ_CynoVo\rs_log.log");
                string Data = objReader.ReadToEnd();
                objReader.Close();

                if ((Data.Contains("lost")) | (Data.Contains("failed")) | (Data.Contains("cannot")) | (Data.Contains("No file matching")))
                {
                    MessageBox.Show("ERROR. Se han detectado problemas en el FTP",
                                    "DIGITALIZACIÓN CERTIFICADA");

                    okFTP = false;
                }
                else
                {
                    MessageBox.Show("El proceso FTP para subir los archivos a Web, finalizó correctamente.",
                                    "DIGITALIZACIÓN CERTIFICADA");

                    // Prepara para verificar dónde debe tomar los PDF
                    okFTP = true;
                }
            }
            catch (Exception Error)
            {
                MessageBox.Show("FTP. Hay problemas con el comando objReader" + Error.Message);
                okFTP = false;
            }

            if (okFTP)
            {
                try
                {
                    string WebParam_protect = "", WebParam_permission = "";

                    if (rbProtectLow.IsChecked == true) { WebParam_protect = "L"; }
                    else { WebParam_protect = "H"; }

                    if (rbPermissionPublic.IsChecked == true) { WebParam_permission = "PU"; }
                    else { WebParam_permission = "PR"; }

                    wCompany = cbCompany.SelectedValue.ToString();
                    wOffice = cbOffice.SelectedValue.ToString();

                    string WebP_ProcType = "";
                    if (mdWayToKeywords == "CONTAINER") { WebP_ProcType = cbContainerProcType.SelectedValue.ToString(); }
                    if (mdWayToKeywords == "WEB SERVICE") { WebP_ProcType = cbContainerProcType.SelectedValue.ToString(); }

                    // Realiza el llamado al afterpost final
                    Process.Start(acpSiteURL + "Gestion/CynovoF22DC.aspx?qsu=" + lbLoginName.Content.ToString() +
                                                "&qTitle=" + Uri.EscapeDataString(wTitle) +
                                                "&qProtect=" + WebParam_protect +
                                                "&qPermission=" + WebParam_permission +
                                                "&qDC_ID=" + wID + "&qCompany=" + wCompany + "&qOffice=" + wOffice + 
                                                "&qWayType=" + mdWayToKeywords + "&qContainerProcType=" + WebP_ProcType);

                    // Actualiza control para log y registro para los flags y las tablas
                    strDB = "UPDATE cynovo_ConfigDigit SET cdStatus = 'DONE' " +
                                        "WHERE cdCompany = @cdCompany AND cdOffice = @cdOffice AND cdStatus = @cdStatus";

                    cmd = new cmDB_app();
                    Cant_Param = 3;
                    Str_Param[0] = "@cdCompany";
                    Obj_Param[0] = acpCompanyCode;
                    Str_Param[1] = "@cdOffice";
                    Obj_Param[1] = acpOfficeCode;
                    Str_Param[2] = "@cdStatus";
                    Obj_Param[2] = "WAIT";
                    cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);

                    // Total_PDFsigned still holds the unscaled count from SignNow, because the
                    // failed first attempt never reached the scaling step.
                    Total_PDFsigned = Total_PDFsigned * 1024;

                    cynovo_AppLogTraffic log = new cynovo_AppLogTraffic();
                    log.Log_File(acpCompanyCode, acpOfficeCode, lbLoginName.Content.ToString(),
                                 "DIGIT.CERTIFIED", "ID: " + wID + ". Proceso Terminado", "", Total_PDFsigned);

                    // Inserta en cynovo_TrustAudit
                    string strTADate = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') +
                                               DateTime.Now.Day.ToString().PadLeft(2, '0') + " " +
                                               DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" + DateTime.Now.Minute.ToString().PadLeft(2, '0');

                    DateTime dateAvail = DateTime.Now.AddYears(5);
                    string strTADateAvail = dateAvail.Year.ToString() + dateAvail.Month.ToString().PadLeft(2, '0') +
                                            dateAvail.Day.ToString().PadLeft(2, '0');

                    // Segundo bloque de trazabilidad - Total de controles de Seguridad de 8 bloques en Documentos en CynoVo v3 (to Legacy XML)

                    set_8_Document = new object[8];

                    set_8_Document[0] = strTADate;
                    set_8_Document[1] = "SIGN_DSC";
                    set_8_Document[2] = "A"; // Automático
                    set_8_Document[3] = lbLoginName.Content.ToString();

                    set_8_Document[4] = signIssuer;
                    if (signIssuer.Length > 25) { set_8_Document[4] = signIssuer.Substring(0, 25); }

                    set_8_Document[5] = strTADateAvail;

                    set_8_Document[6] = signIssuer;
                    if (signIssuer.Length > 50) { set_8_Document[6] = signIssuer.Substring(0, 50); }

                    set_8_Document[7] = "Digitalización Certificada";

                    cmInsertElement_app insertAudit = new cmInsertElement_app();
                    insertAudit.Insert_Element(acpConnStr, set_8_Document, "cynovo_TrustAudit", set_8_Document.Length);

                    // Vacia los directorios de Input/Output
                    DirectoryInfo dirBF_In = new DirectoryInfo(tbSignMassiveDir);
                    foreach (FileInfo item in dirBF_In.GetFiles("*.*")) { item.Delete(); }

                    DirectoryInfo dirBF_OutA = new DirectoryInfo(tbSignMassiveDir + @"\OutputPDFA\");
                    foreach (FileInfo item in dirBF_OutA.GetFiles("*.*")) { item.Delete(); }

                    DirectoryInfo dirBF_OutASign = new DirectoryInfo(tbSignMassiveDir + @"\OutputPDFASign\");
                    foreach (FileInfo item in dirBF_OutASign.GetFiles("*.*")) { item.Delete(); }

                    ErrorMessage = "Proceso Completado Correctamente";
                    lbProcessMessage.Content = ErrorMessage;
                    lbFirTxt.Visibility = Visibility.Visible;
                    lbFirVal.Visibility = Visibility.Visible;
                    lbAvisoFinal.Visibility = Visibility.Visible;
                    lbFirVal.Content = Convert.ToString(Cant_Firmados);
                    buEnd.Visibility = Visibility.Visible;

                }
                catch (Exception Error)
                {
                    MessageBox.Show("ERROR REPROCESO. " + Error.Message);
                }

            }
            else
            {
                ErrorMessage = "El proceso nuevamente termina con errores de FTP. Por favor, intente en otro momento";
                lbProcessMessage.Content = ErrorMessage;
                lbProcessMessage.Foreground = Brushes.Red;
                // Retry and the end button are hidden, and cancel is moved to a fixed position as
                // the remaining choice.
                buReintento.Visibility = Visibility.Hidden;
                buEnd.Visibility = Visibility.Hidden;
                buCancel.Visibility = Visibility.Visible;
                Canvas.SetLeft(buCancel, 456);
            }
        }

    }
}
