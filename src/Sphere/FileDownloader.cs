/*
 * Fetches the bytes of one file from a URL, either quietly through HttpHelper or with a progress
 * window. In the window path the response is opened on the caller's thread. A background thread,
 * started once the form is shown, copies the stream into memory, reports progress and closes the
 * form. The caller then joins that thread and returns the shared _result field. Both paths return
 * null instead of throwing when something fails.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Syletro.Sphere;

namespace Sphere {
    public class FileDownloader {
        private readonly string _name;
        private readonly string _url;
        private DownloadForm _form;
        /// <summary>
        /// Written by the reader thread and read by DownloadUI only after Join has waited for that
        /// thread.
        /// </summary>
        private byte[] _result;

        public FileDownloader(string url, string name) {
            _url = url;
            _name = name;
        }

        public byte[] Download() {
            try {
                return HttpHelper.DownloadData(_url);
            } catch (Exception e) {
                Log.Warning("Файл {0} не загружен - {1}", _url, e);
                return null;
            }
        }

        public byte[] DownloadUI() {
            try {
                var request = WebRequest.Create(_url);
                var response = request.GetResponse();

                var downloadThread = new Thread(() => ReadResponse(response)) { IsBackground = true };

                _form = new DownloadForm();
                _form.SetName(string.Format("Загрузка модуля: {0}", _name));
                // The reader starts only on Shown, so the form's window exists before the thread
                // calls Invoke on it.
                _form.Shown += (s, e) => downloadThread.Start();
                Application.EnableVisualStyles();
                // Runs a message loop until the form closes, which the reader thread triggers in
                // its finally block.
                Application.Run(_form);

                downloadThread.Join();
                return _result;
            } catch {
                return null;
            }
        }

        private void ReadResponse(WebResponse response) {
            try {
                UpdateProgressDelegate updDlg = _form.SetProgress;
                using (var inp = response.GetResponseStream()) {
                    if (inp == null)
                        return;

                    var outp = new MemoryStream();

                    var buffer = new byte[0x1000];
                    var readed = 0;
                    var fullLength = response.ContentLength;


                    int length;
                    while ((length = inp.Read(buffer, 0, buffer.Length)) > 0) {
                        outp.Write(buffer, 0, length);
                        readed += length;
                        if (_form != null && fullLength > 0) {
                            // Progress runs from 0 to 1000; for example, 2048 of 8192 bytes gives
                            // 250. The long multiply keeps large files from overflowing int. An
                            // unknown length (-1) skips the updates.
                            _form.Invoke(updDlg, (int) ((readed*1000L)/fullLength));
                        }
                    }

                    if (_form != null) {
                        _form.Invoke(updDlg, 1000);
                        // Shows the full bar briefly before the form is closed.
                        Thread.Sleep(250);
                    }

                    _result = outp.ToArray();
                }
            } catch {
                _result = null;
            } finally {
                // Invoke throws InvalidOperationException if the form's window is already gone.
                // That is ignored so the response below is still closed.
                try {
                    if (_form != null) {
                        _form.Invoke(new CloseFormDelegate(_form.Close));
                    }
                } catch (InvalidOperationException) {
                }
                response.Close();
            }
        }

        private delegate void CloseFormDelegate();

        private delegate void UpdateProgressDelegate(int value);
    }
}
