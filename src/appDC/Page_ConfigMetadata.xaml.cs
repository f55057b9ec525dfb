/*
 * Shows and edits the reference digitization settings for one company and office, stored as the
 * cynovo_ConfigDigit row with status REFERENCE, and writes an audit row to cynovo_MetaDataAudit
 * after each save. The constructor copies session values from Application.Current.Properties into
 * fields. InitializeVariable then looks up the user's role, enables the edit controls only for
 * SECOFR, and fills the controls from the stored row, recording in ConfigExist whether a row was
 * found. buUpdate_Click checks the acpMDATA permission and reveals the reason panel.
 * buConfirm_Click runs validateConfig, inserts or updates the row, and then writes the audit
 * entry; all queries share Str_Param/Obj_Param, with Cant_Param saying how many leading entries
 * apply.
 */
using System;
using System.Data;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;


using System.ComponentModel;
using System.Diagnostics;

namespace appDC
{
    public partial class Page_ConfigMetadata : Page
    {
        /// <summary>
        /// Number of leading entries of Str_Param and Obj_Param that the next cmDB_app call uses;
        /// it is assigned right before each call, so its value only describes that call.
        /// </summary>
        public int Cant_Param;
        /// <summary>
        /// Parameter names and values paired by index and shared by every query on the page;
        /// entries past Cant_Param are not cleared and keep values from earlier queries.
        /// </summary>
        public string[] Str_Param = new string[60];
        public Object[] Obj_Param = new Object[60];

        public string strDB;

        /// <summary>
        /// dsDB and cmd are replaced on each query; row 0 of dsDB.Tables[0] is read only after
        /// cmd.Cant is above zero.
        /// </summary>
        public DataSet dsDB;
        public cmDB_app cmd;

        public string connStr_root;

        // FTP del servidor
        public string pSiteFTPaddress;
        public string pSiteFTPpath;
        public string pSiteFTPuser;
        public string pSiteFTPpassword;

        public string acpSiteURL;
        public string acpConnStr;
        public string acpVersion;
        public string acpIssuerName;
        public string acpUserId;
        public string acpSiteFTPuser;
        public string acpSiteFTPpassword;
        public string acpSiteFTPaddress;
        public string acpSiteFTPpath;
        public string acpCompanyCode;
        public string acpOfficeCode;
        public string acpMDATA;

        public bool CargaDDL;
        public Process process;

        public System.Security.Cryptography.X509Certificates.X509Certificate2 certSelected;
        public bool wSelectedCert;
        public string signIssuer;

        public int Cant_Firmados;
        public int porc;

        public string UserLog;
        /// <summary>
        /// Set by InitializeVariable when a REFERENCE row is found; buConfirm_Click uses it to
        /// choose between insert and update.
        /// </summary>
        public bool ConfigExist;

        /// <summary>
        /// Positional row values handed to cmInsertElement_app, rebuilt once for the configuration
        /// insert and again for the audit row.
        /// </summary>
        public Object[] set_Document;
        public string pTSA;
        public string ResourceShare;
        public string acpSignReason;
        public string acpSignLocation;
        public string acpRole;

        /// <summary>
        /// Reads session values that must already be in Application.Current.Properties; a missing
        /// key yields null and a non-string value makes the cast throw. acpLoginName must be set,
        /// because InitializeVariable calls ToString on the label's content.
        /// </summary>
        public Page_ConfigMetadata()
        {
            InitializeComponent();
            lbLoginName.Content = (string)Application.Current.Properties["acpLoginName"];
            lbLoginUserName.Content = (string)Application.Current.Properties["acpLoginUserName"];
            lbdbAccess.Content = (string)Application.Current.Properties["acpDataBase"];

            acpSiteURL = (string)Application.Current.Properties["acpSiteURL"];
            acpConnStr = (string)Application.Current.Properties["acpConnStr"];
            acpVersion = "appDC 2019.12.25";

            System.Windows.Media.Imaging.BitmapImage bmpImg = new System.Windows.Media.Imaging.BitmapImage();
            bmpImg.BeginInit();
            // The file name is appended directly, so acpSiteURL must be an absolute URI ending in
            // a separator; a relative or missing URL makes the Uri constructor throw while the
            // page is being built.
            bmpImg.UriSource = new Uri(acpSiteURL + "LogoClienteServices.png", UriKind.Absolute);
            bmpImg.EndInit();
            ImageClient.Source = bmpImg;

            // The label gets the literal assigned above; the lines below then replace the
            // acpVersion field with the session value, and the label is not refreshed.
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
            acpMDATA = (string)Application.Current.Properties["acpMDATA"];
            acpSignReason = (string)Application.Current.Properties["acpSignReason"];
            acpSignLocation = (string)Application.Current.Properties["acpSignLocation"];

            acpRole = (string)Application.Current.Properties["acpRole"];

            // InitializeVariable runs last because it reads acpOfficeCode, acpConnStr,
            // acpCompanyCode and the login label, all filled above.
            CargaDDL = false;
            InitializeVariable();
        }

        public BackgroundWorker worker = new BackgroundWorker();

        private void InitializeVariable()
        {
            // Only an office code of exactly "0" marks the test environment; any other value, null
            // included, shows production.
            if (acpOfficeCode == "0")
                lbEnvironment.Content = "Ambiente TEST";
            else
                lbEnvironment.Content = "Ambiente PRODUCTION";
                                    
            // Verifico si es SECOFR
            strDB = "SELECT Rol FROM secRoles A JOIN secRolUsr B ON B.idRoles = A.idRoles WHERE B.idUser = @idUser";

            cmd = new cmDB_app();

            Cant_Param = 1;
            Str_Param[0] = "@idUser";
            // The role is looked up by the login name shown in lbLoginName, not by acpUserId.
            Obj_Param[0] = lbLoginName.Content.ToString();

            dsDB = cmd.dba_DataSet_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
            // Only the first role row is used. A user with no row has no role and sees the
            // values read-only.
            acpRole = "";
            if (cmd.Cant > 0)
            { acpRole = dsDB.Tables[0].Rows[0]["Rol"].ToString(); }

            // Only the exact role "SECOFR" reveals the update and confirm buttons and enables the
            // edit controls; for any other role the controls' enabled state is not changed here.
            if (acpRole != "SECOFR")
            {
                buUpdate.Visibility = Visibility.Hidden;
                buConfirm.Visibility = Visibility.Hidden;
            }
            else
            {
                buUpdate.Visibility = Visibility.Visible;
                buConfirm.Visibility = Visibility.Visible;

                // Canvas.SetLeft only takes effect while buConfirm sits directly in a Canvas,
                // where it places the button 635 units from the left edge.
                Canvas.SetLeft(buConfirm, 635);

                mdResol.IsEnabled = true;
                rbA4.IsEnabled = true;
                rbOF.IsEnabled = true;
                rbV.IsEnabled = true;
                rbH.IsEnabled = true;
                kw1.IsEnabled = true;
                kw2.IsEnabled = true;
                kw3.IsEnabled = true;
                kw4.IsEnabled = true;
                mdLanguage.IsEnabled = true;
                mdSoftwareCapture.IsEnabled = true;
                mdSoftwareManager.IsEnabled = true;
                mdSignerId.IsEnabled = true;
                mdSignerName.IsEnabled = true;
                mdSignerCargo.IsEnabled = true;
                tbSignMassiveDir.IsEnabled = true;
                tbTSA.IsEnabled = true;
                tbSignerAC.IsEnabled = true;
            }
            // The reason panel stays hidden until buUpdate_Click shows it.
            cReason.Visibility = System.Windows.Visibility.Hidden;
            lbMsgMetadata.Content = "";
            // Builds dd/MM/yyyy by padding day and month to two digits; day 5 and month 3 give
            // "05/03/" followed by the four-digit year.
            mdDate.Text = DateTime.Now.Day.ToString().PadLeft(2, '0') + "/" + DateTime.Now.Month.ToString().PadLeft(2, '0') + "/" + DateTime.Now.Year.ToString();

            UserLog = lbLoginName.Content.ToString();

            // Busco datos de Configuración
            try
            {
                // Reset before the query so that a failure before a row is read leaves the page in
                // insert mode.
                ConfigExist = false;

                // Only the REFERENCE row for this company and office is wanted, and only its first
                // row is read.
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

                    mdResol.Text = dsDB.Tables[0].Rows[0]["cdResol"].ToString();

                    String Size = dsDB.Tables[0].Rows[0]["cdSize"].ToString();
                    // Size and orientation are matched exactly; a stored value other than A4/OF or
                    // V/H leaves both radio buttons as they were.
                    if (Size == "A4")
                    {
                        rbA4.IsChecked = true;
                        rbOF.IsChecked = false;
                    }
                    if (Size == "OF")
                    {
                        rbA4.IsChecked = false;
                        rbOF.IsChecked = true;
                    }

                    String Orientation = dsDB.Tables[0].Rows[0]["cdOrientation"].ToString();
                    if (Orientation == "V")
                    {
                        rbV.IsChecked = true;
                        rbH.IsChecked = false;
                    }
                    if (Orientation == "H")
                    {
                        rbV.IsChecked = false;
                        rbH.IsChecked = true;
                    }

                    mdLanguage.Text = dsDB.Tables[0].Rows[0]["cdLanguage"].ToString();
                    mdSoftwareCapture.Text = dsDB.Tables[0].Rows[0]["cdSoftwareCapture"].ToString();
                    mdSoftwareManager.Text = dsDB.Tables[0].Rows[0]["cdSoftwareManager"].ToString();

                    mdSignerId.Text = dsDB.Tables[0].Rows[0]["cdSignerId"].ToString();
                    mdSignerName.Text = dsDB.Tables[0].Rows[0]["cdSignerName"].ToString();
                    mdSignerCargo.Text = dsDB.Tables[0].Rows[0]["cdSignerCargo"].ToString();

                    tbSignMassiveDir.Text = dsDB.Tables[0].Rows[0]["cdDirectoryInput"].ToString();
                    // ResourceShare keeps the stored input directory apart from the editable text
                    // box, so later typing in tbSignMassiveDir does not change it.
                    ResourceShare = dsDB.Tables[0].Rows[0]["cdDirectoryInput"].ToString();

                    tbTSA.Text = dsDB.Tables[0].Rows[0]["cdTSA"].ToString();
                    tbSignerAC.Text = dsDB.Tables[0].Rows[0]["cdSignerAC"].ToString();

                    // Each known value checks one box, matched case-sensitively; an empty or
                    // unknown cdWayToKeywords checks none of them.
                    if (dsDB.Tables[0].Rows[0]["cdWayToKeywords"].ToString() == "BASIC")
                    {
                        kw1.IsChecked = true;
                    }
                    if (dsDB.Tables[0].Rows[0]["cdWayToKeywords"].ToString() == "CONTAINER")
                    {
                        kw2.IsChecked = true;
                    }
                    if (dsDB.Tables[0].Rows[0]["cdWayToKeywords"].ToString() == "WEB SERVICE")
                    {
                        kw3.IsChecked = true;
                    }
                    if (dsDB.Tables[0].Rows[0]["cdWayToKeywords"].ToString() == "OCR")
                    {
                        kw4.IsChecked = true;
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure only shows a message; controls filled before it keep their values, and
                // ConfigExist stays as it was at that moment.
                System.Windows.MessageBox.Show("Error leyendo datos de Configuración. " + ex.Message);
            }

        }

        /// <summary>
        /// Tests ten required text fields in a fixed order and reports only the first empty one in
        /// lbMsgMetadata; returns true only when all are filled. A field holding only spaces counts
        /// as filled, and the date, size, orientation and keyword choices are not tested.
        /// </summary>
        private bool validateConfig()
        {
            bool blValida = false;

            if (mdResol.Text == "")
            {
                lbMsgMetadata.Content = "Debe completar el dato de Resolución";
            }
            else
                if (mdLanguage.Text == "")
                {
                    lbMsgMetadata.Content = "Debe completar el dato de Idioma";
                }
                else
                    if (mdSoftwareCapture.Text == "")
                    {
                        lbMsgMetadata.Content = "Debe completar el dato Software de Captura";
                    }
                    else
                        if (mdSoftwareManager.Text == "")
                        {
                            lbMsgMetadata.Content = "Debe completar el dato Software de Gestión";
                        }
                        else
                            if (mdSignerId.Text == "")
                            {
                                lbMsgMetadata.Content = "Debe completar el dato Cédula de Firmante";
                            }
                            else
                                if (mdSignerName.Text == "")
                                {
                                    lbMsgMetadata.Content = "Debe completar el dato Nombre y Apellido de Firmante";
                                }
                                else
                                    if (mdSignerCargo.Text == "")
                                    {
                                        lbMsgMetadata.Content = "Debe completar el dato Cargo de Firmante";
                                    }
                                    else
                                        if (tbSignMassiveDir.Text == "")
                                        {
                                            lbMsgMetadata.Content = "Debe completar el dato Directorio de Input";
                                        }
                                        else
                                            if (tbTSA.Text == "")
                                            {
                                                lbMsgMetadata.Content = "Debe completar el dato TSA. Si no hay sellado de tiempo complete con S/TSA";
                                            }
                                            else
                                                if (tbSignerAC.Text == "")
                                                {
                                                    lbMsgMetadata.Content = "Debe completar el dato Autoridad de Certificación";
                                                }
                                                else
                                                {
                                                    blValida = true;
                                                }
            return (blValida);
        }

        private void buCancel_Click(object sender, RoutedEventArgs e)
        {
            // Me voy a la pantalla principal
            Uri page = new Uri("Page_Principal.xaml", UriKind.Relative);
            // Leaves without saving; nothing typed on this page is written.
            this.NavigationService.Navigate(page);
        }

        public void gfOut(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this page.
            Application.Current.Shutdown();

        }

        private void buUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Clears any earlier message, then blocks only when acpMDATA is exactly "N"; any other
            // value, null included, lets the user continue.
            lbMsgMetadata.Content = " ";

            // Verifico permiso de usuario
            if (acpMDATA == "N")
            {
                lbMsgMetadata.Content = "Usuario no autorizado para actualizar la Metadata";
                return;
            }

            // Nothing is saved here; this only swaps the update button for the reason panel, and
            // the write happens in buConfirm_Click.
            buUpdate.Visibility = Visibility.Hidden;
            cReason.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Saves only after validateConfig passes and a reason is given. The configuration write
        /// and the audit insert share one try block, so an exception in the audit insert comes
        /// after the configuration write has already been issued.
        /// </summary>
        private void buConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (validateConfig())
            {
                if (tbReason.Text == "")
                {
                    lbMsgMetadata.Content = "Debe colocar la razón del cambio";
                    return;
                }

                try
                {
                    // Si no existe
                    if (ConfigExist == false)
                    {
                        // The values are positional and must follow the column order of
                        // cynovo_ConfigDigit. The count passed to Insert_Element below must equal
                        // this array's length.
                        set_Document = new Object[22];
                        set_Document[0] = acpCompanyCode;
                        set_Document[1] = acpOfficeCode;

                        set_Document[2] = mdResol.Text;
                        // When neither size button is checked, slot 3 stays null in the new array.
                        if (rbA4.IsChecked == true)
                        {
                            set_Document[3] = "A4";
                        }
                        if (rbOF.IsChecked == true)
                        {
                            set_Document[3] = "OF";
                        }

                        set_Document[4] = mdLanguage.Text;
                        set_Document[5] = mdSoftwareCapture.Text;
                        set_Document[6] = mdSoftwareManager.Text;
                        set_Document[7] = mdSignerId.Text;
                        set_Document[8] = mdSignerName.Text;
                        set_Document[9] = mdSignerCargo.Text;
                        set_Document[10] = tbSignMassiveDir.Text;
                        set_Document[11] = tbTSA.Text;
                        set_Document[12] = tbSignerAC.Text;
                        // Slots 13, 14 and 16 get fixed values (0, empty and a single space). Slot
                        // 15 sets the REFERENCE status that InitializeVariable searches for, so
                        // the new row is found on the next load.
                        set_Document[13] = 0;
                        set_Document[14] = "";
                        set_Document[15] = "REFERENCE";
                        set_Document[16] = " ";
                        // The keyword tests run in order and each match overwrites slot 17, so
                        // when several boxes are checked the last wins: with kw2 and kw4 both
                        // checked, "OCR" is stored.
                        if (kw1.IsChecked == true)
                        {
                            set_Document[17] = "BASIC";
                        }
                        if (kw2.IsChecked == true)
                        {
                            set_Document[17] = "CONTAINER";
                        }
                        if (kw3.IsChecked == true)
                        {
                            set_Document[17] = "WEB SERVICE";
                        }
                        if (kw4.IsChecked == true)
                        {
                            set_Document[17] = "OCR";
                        }
                        if (rbV.IsChecked == true)
                        {
                            set_Document[18] = "V";
                        }
                        if (rbH.IsChecked == true)
                        {
                            set_Document[18] = "H";
                        }
                        // cdCA_ID, cdRoot_ID y cdCRL_URL no se editan en esta página
                        set_Document[19] = "";
                        set_Document[20] = "";
                        set_Document[21] = "";

                        cmInsertElement_app insertData = new cmInsertElement_app();

                        insertData.Insert_Element(acpConnStr, set_Document, "cynovo_ConfigDigit", set_Document.Length);
                    }
                    // Si existe
                    else
                    {
                        // The WHERE clause uses the same company, office and REFERENCE status as
                        // the load query, so the row shown is the row updated.
                        strDB = "UPDATE cynovo_ConfigDigit SET cdResol = @cdResol, cdSize = @cdSize, cdLanguage = @cdLanguage, cdSoftwareCapture = @cdSoftwareCapture, cdSoftwareManager = @cdSoftwareManager, cdSignerId = @cdSignerId, cdSignerName = @cdSignerName, cdSignerCargo = @cdSignerCargo, cdDirectoryInput = @cdDirectoryInput, cdTSA = @cdTSA, cdSignerAC = @cdSignerAC, cdWayToKeywords = @cdWayToKeywords, cdOrientation = @cdOrientation WHERE cdCompany = @cdCompany AND cdOffice = @cdOffice AND cdStatus = @cdStatus";
                        cmd = new cmDB_app();
                        // Sixteen parameters fill indexes 0 through 15; @cdStatus sits at index 13
                        // although it appears only in the WHERE clause.
                        Cant_Param = 16;

                        Str_Param[0] = "@cdCompany";
                        Obj_Param[0] = acpCompanyCode;
                        Str_Param[1] = "@cdOffice";
                        Obj_Param[1] = acpOfficeCode;

                        Str_Param[2] = "@cdResol";
                        Obj_Param[2] = mdResol.Text;
                        Str_Param[3] = "@cdSize";
                        if (rbA4.IsChecked == true)
                        {
                            Obj_Param[3] = "A4";
                        }
                        if (rbOF.IsChecked == true)
                        {
                            Obj_Param[3] = "OF";
                        }
                        Str_Param[4] = "@cdLanguage";
                        Obj_Param[4] = mdLanguage.Text;
                        Str_Param[5] = "@cdSoftwareCapture";
                        Obj_Param[5] = mdSoftwareCapture.Text;
                        Str_Param[6] = "@cdSoftwareManager";
                        Obj_Param[6] = mdSoftwareManager.Text;
                        Str_Param[7] = "@cdSignerId";
                        Obj_Param[7] = mdSignerId.Text;
                        Str_Param[8] = "@cdSignerName";
                        Obj_Param[8] = mdSignerName.Text;
                        Str_Param[9] = "@cdSignerCargo";
                        Obj_Param[9] = mdSignerCargo.Text;
                        Str_Param[10] = "@cdDirectoryInput";
                        Obj_Param[10] = tbSignMassiveDir.Text;
                        Str_Param[11] = "@cdTSA";
                        Obj_Param[11] = tbTSA.Text;
                        Str_Param[12] = "@cdSignerAC";
                        Obj_Param[12] = tbSignerAC.Text;
                        Str_Param[13] = "@cdStatus";
                        Obj_Param[13] = "REFERENCE";

                        Str_Param[14] = "@cdWayToKeywords";
                        // As in the insert, later checked boxes overwrite earlier ones, so kw4
                        // takes precedence over kw1.
                        if (kw1.IsChecked == true)
                        {
                            Obj_Param[14] = "BASIC";
                        }
                        if (kw2.IsChecked == true)
                        {
                            Obj_Param[14] = "CONTAINER";
                        }
                        if (kw3.IsChecked == true)
                        {
                            Obj_Param[14] = "WEB SERVICE";
                        }
                        if (kw4.IsChecked == true)
                        {
                            Obj_Param[14] = "OCR";
                        }

                        Str_Param[15] = "@cdOrientation";
                        if (rbV.IsChecked == true)
                        {
                            Obj_Param[15] = "V";
                        }
                        if (rbH.IsChecked == true)
                        {
                            Obj_Param[15] = "H";
                        }

                        cmd.dba_NonQuery_Param(acpConnStr, strDB, Cant_Param, Str_Param, Obj_Param);
                    }

                    // Grabo Bitacora
                    set_Document = new Object[6];
                    // The audit row has six positional values: company, office, timestamp, user,
                    // reason and a fixed description.
                    set_Document[0] = acpCompanyCode;
                    set_Document[1] = acpOfficeCode;
                    // The date is yyyyMMdd HH:mm. For example, 9:05 on 5 March 2020 gives
                    // "20200305 09:05".
                    set_Document[2] = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString().PadLeft(2, '0') + DateTime.Now.Day.ToString().PadLeft(2, '0') + " " + DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" + DateTime.Now.Minute.ToString().PadLeft(2, '0');
                    // UserLog holds the login name captured when the page loaded.
                    set_Document[3] = UserLog;
                    // Reasons longer than 100 characters are cut to their first 100, and the text
                    // box shows the cut text too; a 130-character reason keeps characters 0 to 99.
                    if (tbReason.Text.Length > 100)
                    {
                        tbReason.Text = tbReason.Text.Substring(0, 100);
                    }
                    set_Document[4] = tbReason.Text;
                    set_Document[5] = "Se modificó la metadata de referencia";

                    cmInsertElement_app insertAudit = new cmInsertElement_app();

                    insertAudit.Insert_Element(acpConnStr, set_Document, "cynovo_MetaDataAudit", set_Document.Length);
                    // With both buUpdate and buConfirm hidden after success, another save on this
                    // page needs it to be loaded again, which also re-reads ConfigExist.
                    buConfirm.Visibility = Visibility.Hidden;
                    lbMsgMetadata.Foreground = Brushes.Green;
                    lbMsgMetadata.Content = "Se modificó la metadata de referencia";
                }
                catch (Exception ex)
                {
                    // A failure in either write lands here; buConfirm stays visible, so the user
                    // can try again.
                    System.Windows.MessageBox.Show("Error grabando datos de Referencia. " + ex.Message);
                }
            }
        }

    }
}
