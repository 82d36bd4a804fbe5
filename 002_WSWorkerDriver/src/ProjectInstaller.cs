/*
 * Registers Service_Host as an automatically started service running under LocalSystem when the
 * assembly goes through the installer. After install it starts that service and launches a driver
 * setup file chosen by processor width. Before uninstall it stops the service. GetOSBit asks WMI
 * for the processor address width, and that value picks between the 32-bit executable and the
 * 64-bit package.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;//使用Process类需要导入该命名空间
using System.ServiceProcess;
using System.Management;

namespace WS_WorkerDriver {
    /// <summary>
    /// 安装设置类
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller() {
            InitializeComponent();
        }

        /// <summary>
        /// 安装后启动服务
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e) {
            // Any exception from starting the service, building the path or launching the driver
            // setup is caught and dropped, so the install itself still completes.
            try {
                //启动服务
                ServiceController serviceController = new ServiceController("Service_Host");
                serviceController.Start();

                //安装驱动
			    string installPath = Context.Parameters["targetdir"];//读取安装路径
				// The driver setup file is looked up in the installed folder, which comes from the
				// targetdir context parameter.
				ProcessStartInfo StartInfo;
				//取得系统是多少位
				if (GetOSBit() == 32) {
					//安装32位驱动
					StartInfo = new ProcessStartInfo(installPath + "\\USB_x32.exe");//指定要启动进程的名称
				}
				else {
					//安装64位驱动
					StartInfo = new ProcessStartInfo(installPath + "\\USB-x64.msi");//指定要启动进程的名称
				}
				// Process.Start does not wait, so the driver setup keeps running after
				// AfterInstall returns.
				Process.Start(StartInfo);//启动进程
            }
            catch (Exception) {
                
            }
        }

        /// <summary>
        /// 卸载前停止服务
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e) {
            // An exception from Stop, for example when the service cannot be found, is ignored so
            // the uninstall goes on.
            try {
                ServiceController serviceController = new ServiceController("Service_Host");
                serviceController.Stop();
            }
            catch (Exception) {
               
            }
        }
        /// <summary>
        /// 获取系统位数
        /// </summary>
        /// <returns>处理器地址宽度（32或64），出错时返回32</returns>
        public static int GetOSBit() {
            try {
                string addressWidth = string.Empty;
                ConnectionOptions co = new ConnectionOptions();
                ManagementScope ms = new ManagementScope("\\\\" + "localhost", co);
                ObjectQuery query = new ObjectQuery("select AddressWidth from Win32_Processor");
                ManagementObjectSearcher mos = new ManagementObjectSearcher(ms, query);

                ManagementObjectCollection moc = mos.Get();
                // With several processors only the last width read is kept. With none,
                // addressWidth stays empty, int.Parse throws, and the catch returns 32.
                foreach (ManagementObject mo in moc) {
                    addressWidth = mo["AddressWidth"].ToString();
                }
                return int.Parse(addressWidth);
            }
            catch (Exception e) {
                Console.WriteLine(e.ToString());
                return 32;
            }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing) {
            // components is never assigned in this class, so in practice only the base disposal
            // runs.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法
        /// </summary>
        private void InitializeComponent() {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "身份证读取驱动";
            this.serviceInstaller1.DisplayName = "身份证读取驱动";
            this.serviceInstaller1.ServiceName = "Service_Host";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
            this.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.ProjectInstaller_BeforeUninstall);
            this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.ProjectInstaller_AfterInstall);
        }
    }
}
