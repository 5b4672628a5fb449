#pragma warning disable 1591

namespace nplay24.Properties {
    
    
    /// <summary>
    ///   強く型付けされたリソース クラスなどを検索するためのクラス。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder によって自動生成されました
    // クラスのメンバーを追加または削除する必要がある場合は、.ResX ファイルを編集して、
    // /str オプションと共に resgen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されるキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("nplay24.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   すべての Resource Lookup を厳密な型指定されたこのリソース クラスを使用したものに
        ///   オーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_0 {
            get {
                object obj = ResourceManager.GetObject("d_0", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_1 {
            get {
                object obj = ResourceManager.GetObject("d_1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_2 {
            get {
                object obj = ResourceManager.GetObject("d_2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_3 {
            get {
                object obj = ResourceManager.GetObject("d_3", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_4 {
            get {
                object obj = ResourceManager.GetObject("d_4", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_5 {
            get {
                object obj = ResourceManager.GetObject("d_5", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_6 {
            get {
                object obj = ResourceManager.GetObject("d_6", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_7 {
            get {
                object obj = ResourceManager.GetObject("d_7", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_8 {
            get {
                object obj = ResourceManager.GetObject("d_8", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_9 {
            get {
                object obj = ResourceManager.GetObject("d_9", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_c {
            get {
                object obj = ResourceManager.GetObject("d_c", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_c0 {
            get {
                object obj = ResourceManager.GetObject("d_c0", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_dot0 {
            get {
                object obj = ResourceManager.GetObject("d_dot0", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_dot1 {
            get {
                object obj = ResourceManager.GetObject("d_dot1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap d_e {
            get {
                object obj = ResourceManager.GetObject("d_e", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap obtavo {
            get {
                object obj = ResourceManager.GetObject("obtavo", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap playmode_1 {
            get {
                object obj = ResourceManager.GetObject("playmode_1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap playmode_continue {
            get {
                object obj = ResourceManager.GetObject("playmode_continue", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap playmode_repeat {
            get {
                object obj = ResourceManager.GetObject("playmode_repeat", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap playmode_shuffle {
            get {
                object obj = ResourceManager.GetObject("playmode_shuffle", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap playmode_shuffle_black {
            get {
                object obj = ResourceManager.GetObject("playmode_shuffle_black", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap playmode_shuffle_off {
            get {
                object obj = ResourceManager.GetObject("playmode_shuffle_off", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap stem_button {
            get {
                object obj = ResourceManager.GetObject("stem_button", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap stem_button_bypass {
            get {
                object obj = ResourceManager.GetObject("stem_button_bypass", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap stem_button_bypass_w {
            get {
                object obj = ResourceManager.GetObject("stem_button_bypass_w", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap stem_button_g {
            get {
                object obj = ResourceManager.GetObject("stem_button_g", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap stem_button_off {
            get {
                object obj = ResourceManager.GetObject("stem_button_off", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   System.Drawing.Bitmap に類似した型 の 検索されたリソースを保存します。
        /// </summary>
        internal static System.Drawing.Bitmap stem_button_w {
            get {
                object obj = ResourceManager.GetObject("stem_button_w", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}

#pragma warning restore 1591
