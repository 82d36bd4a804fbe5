/*
 * Windows service whose only work is hosting the Service_Driver WCF endpoint. OnStart builds and
 * opens a ServiceHost for that type, and OnStop closes it. No addresses or bindings are set in
 * code, so they must come from configuration.
 */
using System.ServiceModel;
using System.ServiceProcess;

namespace WS_WorkerDriver
{
    class Service_Host : ServiceBase
    {
        public ServiceHost serviceHost;

        private System.ComponentModel.IContainer components = null;
        public Service_Host()
        {
            InitializeComponent();
        }


        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // A new host is built on every start, so stopping and then starting the service opens
            // the endpoint again.
            serviceHost = new ServiceHost(typeof(Service_Driver));
            serviceHost.Open();
        }

        /// <summary>
        /// 关闭服务
        /// </summary>
        protected override void OnStop()
        {
            // Close releases the listening endpoint. Clearing the field drops the closed host, and
            // the next OnStart replaces it.
            serviceHost.Close();
            serviceHost = null;
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            // 
            // Service_Host
            // 
            this.ServiceName = "Service_Host";
        }

        #endregion

    }
}
