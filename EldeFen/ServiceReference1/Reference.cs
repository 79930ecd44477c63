namespace EldeFen.ServiceReference1 {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class IconToBitmapCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        public IconToBitmapCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference1.IImageService")]
    public interface IImageService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IImageService/IconToBitmap", ReplyAction="http://tempuri.org/IImageService/IconToBitmapResponse")]
        string IconToBitmap(string iconUrl);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class ImageServiceClient : System.ServiceModel.ClientBase<EldeFen.ServiceReference1.IImageService> {
        
        public const string AddressSetting = "ImageServiceClient.Address";
        
        public ImageServiceClient() : 
                base(new System.ServiceModel.BasicHttpBinding(), new System.ServiceModel.EndpointAddress(((string)(System.AppContext.GetData(AddressSetting))) ?? "http://images.example/ImageService.svc")) {
        }
        
        public event System.EventHandler<IconToBitmapCompletedEventArgs> IconToBitmapCompleted;
        
        public void IconToBitmapAsync(string iconUrl) {
            System.ComponentModel.AsyncOperation operation = System.ComponentModel.AsyncOperationManager.CreateOperation(null);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                object[] results = null;
                System.Exception error = null;
                try {
                    results = new object[] { base.Channel.IconToBitmap(iconUrl) };
                }
                catch (System.Exception e) {
                    error = e;
                }
                operation.PostOperationCompleted(delegate {
                    if ((this.IconToBitmapCompleted != null)) {
                        this.IconToBitmapCompleted(this, new IconToBitmapCompletedEventArgs(results, error, false, null));
                    }
                }, null);
            });
        }
    }
}
