/*
 * Opens a TCP connection to a SOCKS5 proxy and runs the RFC 1928 handshake, so the returned
 * TcpClient is tunneled to a remote host named by domain. Connect runs three steps in a fixed
 * order over one NetworkStream. First it negotiates the method, offering no-auth and
 * username/password. It runs the RFC 1929 login only when the proxy picks method 2, then sends a
 * CONNECT request. Each step writes one request, flushes, reads a reply of known size and throws
 * IOException with a text from the Socks5 resources when the reply is unexpected.
 */
using System.IO;
using System.Net.Sockets;
using NntpApp.util;

namespace NntpApp.nntp.proxy {
    public class Socks5 {
        /// <summary>
        /// Error texts are looked up by key ("err_auth", "err_protocol", "err_1" to "err_8" and
        /// others) and shared by all the static methods.
        /// </summary>
        static XResource resources = new XResource("Socks5");

        /// <param name="cfg">代理的配置</param>
        /// <param name="remoteServer">远端的服务器地址</param>
        /// <param name="remotePort">远端的服务器端口</param>
        /// <param name="connectTimeout">连接代理的超时时限</param>
        /// <returns>已经成功地与代理连接的客户端Socket。</returns>
        public static TcpClient Connect(ProxyConfig cfg, string remoteServer, int remotePort, int connectTimeout) {
            // Declared outside the try so the catch block can close whatever was opened before a
            // failure.
            TcpClient tc = null;
            NetworkStream stream = null;
            try {
                //创建与代理的TCP/IP连接;
                tc = SocketFactory.NewTcpClient(cfg.ProxyServer, cfg.ProxyPort, connectTimeout);
                stream = tc.GetStream();
                //与代理进行鉴权协商。
                int authType = NegotiateAuthentication(stream);
                //根据协商结果，选择要进行操作的。
                if (authType == 0x00) {
                    //无需鉴权的直接放过。
                } else if (authType == 0x02) {
                    //要求用户名密码进行鉴权。
                    LoginByUsernameAndPassword(stream, cfg);
                } else {
                    throw new IOException(resources["err_auth"]);
                }
                //发出要求代理连接远端主机的请求。
                SendConnectRequest(stream, remoteServer, remotePort);
                // On success the caller owns the client and its stream and must close them.
                return tc;
            } catch {
                // A failure in any step closes the stream and the socket, ignoring errors from
                // closing, then rethrows the original exception.
                if (stream != null) { try { stream.Close(); } catch { } }
                if (tc != null) { try { tc.Close(); } catch { } }
                throw;
            }
        }


        /// <param name="stream">与代理的客户端Socket对应的Stream。</param>
        /// <param name="cfg">代理的配置</param>
        static void LoginByUsernameAndPassword(Stream stream, ProxyConfig cfg) {
            //要求用户名密码鉴权时。马上检查这两个用户名密码。
            if (cfg.ProxyLogin.Length == 0 || cfg.ProxyPassword.Length == 0) {
                // Checked before anything is written, so an empty login or password fails without
                // sending a request.
                throw new IOException(resources["err_auth_req"]);
            }
            //构造登陆协商的请求示例，参考RFC 1929。
            byte[] buf = new byte[3 + cfg.ProxyLogin.Length + cfg.ProxyPassword.Length];
            // Layout is version, login length, login, password length, password; login "ab" and
            // password "xyz" give 3+2+3 = 8 bytes: 01 02 'a' 'b' 03 'x' 'y' 'z'.
            int n = 0;
            buf[n++] = 0x01; //用户名密码子协商的版本号，固定为1。
            buf[n++] = (byte)cfg.ProxyLogin.Length;
            foreach (char ch in cfg.ProxyLogin) {  //通用登录的用户名。
                buf[n++] = (byte)ch;
            }
            buf[n++] = (byte)cfg.ProxyPassword.Length;
            foreach (char ch in cfg.ProxyPassword) {  //通用登录的密码。
                buf[n++] = (byte)ch;
            }
            //发出请求
            stream.Write(buf, 0, buf.Length);
            stream.Flush();

            //等待代理返回应答。
            buf = new byte[2];
            // The reply is a version byte and a status byte, where status 0 means accepted; the
            // version check takes either 0x01 or 0x05.
            stream.Read(buf, 0, buf.Length);
            //判断头字节是否符合预期。
            if (buf[0] != 0x01 && buf[0] != 0x05) throw new IOException(resources["err_protocol"]);
            //判断鉴权是否通过。
            if (buf[1] != 0x00) throw new IOException(resources["err_account"]);
        }

        /// <param name="stream">与代理的客户端Socket对应的Stream。</param>
        /// <remarks>发送的命令实例：05 02 00 02 。当没有登陆认证的要求时也会发送这个。
        /// （参考RFC1928。）。</remarks>
        static int NegotiateAuthentication(Stream stream) {
            //构造预期的协商请求；
            byte[] buf = new byte[4];
            // Offering both methods lets one request work whether or not the proxy requires a
            // login.
            buf[0] = (byte)0x05; //SOCKS5，Socks5的版本号。
            buf[1] = (byte)0x02; //数组长度2，可选的用户验证方式
            buf[2] = (byte)0x00; //0，无鉴权。
            buf[3] = (byte)0x02; //2，通用用户名和密码。
            //发出请求。
            stream.Write(buf, 0, buf.Length);
            stream.Flush();

            //等代理的回应。05 n  ；表示Socks5，使用的鉴权协议。
            buf = new byte[2];
            stream.Read(buf, 0, buf.Length);
            if (buf[0] != 0x05) throw new IOException(resources["err_protocol"]);
            //0x00代表无需鉴权；0x02代表通用用户名密码登陆。0xFF代表从列表中没有可用的鉴权方式。
            int authType = buf[1] & 0xff;
            // Any value other than 0xFF is returned, and Connect rejects everything except 0 and
            // 2.
            if (authType == 0xFF) {
                //没有可用的鉴权方式。
                throw new IOException(resources["err_auth"]);
            }
            return authType;
        }

        /// <param name="stream">与代理的客户端Socket对应的Stream。</param>
        /// <remarks>连接远端主机时的连接命令格式：「05 01 00 03 主机名长度 主机名 端口(2字节)」。</remarks>
        static void SendConnectRequest(Stream stream, string remoteServer, int remotePort) {
            //发送连接远端主机的请求。
            //目标地址类型为域名格式的连接命令[05  01  00  03  ?  ?]
            int n = 7 + remoteServer.Length;
            // Five header bytes, the host bytes and two port bytes; a 12-character host gives 19
            // bytes.
            byte[] buf = new byte[n];
            int i = 0;
            buf[i++] = 0x05;//SOCKS5（Socks5的版本号）;
            buf[i++] = 0x01;//Establish a TCP/IP stream Connection，表示创建一个tcp/ip连接;
            buf[i++] = 0x00;//保留字，默认为00。
            buf[i++] = 0x03;//域名地址。
            buf[i++] = (byte)remoteServer.Length;
            //主机名
            foreach (char ch in remoteServer) buf[i++] = (byte)ch;
            //端口 110对应16进制的0x6E，将其表示成长度为2的16进制bit数组为00 6E 。
            buf[i++] = (byte)(remotePort >> 8);
            // The port goes high byte first, so 119 is sent as 00 77.
            buf[i++] = (byte)remotePort;
            //发出请求
            stream.Write(buf, 0, buf.Length);
            stream.Flush();

            //等代理的回应。
            buf = new byte[5];
            // These five bytes are version, status, reserved, address type and the first byte of
            // the bound address, which is its length when the address is a domain name.
            stream.Read(buf, 0, buf.Length);
            //预期的头字节是05（相当醒目了）
            if (buf[0] != 0x05) throw new IOException(resources["err_protocol"]);
            //判断请求是否是通过。
            int status = buf[1];
            // Codes 1 to 8 map to "err_1" to "err_8"; other nonzero codes count as protocol
            // errors.
            if (status >= 0x01 && status <= 0x08) throw new IOException(resources["err_" + status]);
            if (status != 0x00) throw new IOException(resources["err_protocol"]);

            //等待后续回复数据（前面收到的字节中第四个字节是地址类型，这里要把剩余的地址和端口继续读到）。
            int procIndex = 1;
            // procIndex starts at 1 because two port bytes remain and one address byte is already
            // read: IPv4 needs 1+4 = 5 more bytes, a 9-byte domain 1+9+1 = 11, IPv6 17.
            int addressType = buf[3];
            if (addressType == 0x01) procIndex += 4;
            if (addressType == 0x03) procIndex += buf[4] + 1;
            if (addressType == 0x04) procIndex += 16;
            buf = new byte[procIndex];
            // The bound address and port are read only to drain them, so later reads start with
            // the remote host's data; the bytes are discarded.
            stream.Read(buf, 0, buf.Length);
        }
    }
}
