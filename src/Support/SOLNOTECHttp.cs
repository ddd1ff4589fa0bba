/*
 * A JSON client over HttpClient. Link builds the client for a base address, a timeout and a text
 * sent with every request as its user agent. postJSON and getJSON send one request (repeated up
 * to the number of tries while nothing answers), serialize the body and parse the reply body with
 * Newtonsoft, whatever the status, so an error reply can still be read. After each call Status,
 * Answered, Succeeded, Outcome and NoAnswerReason describe that call.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
    {
    /// <summary>What the last call came to, beyond its status.</summary>
    public enum HttpOutcome
        {
        /// <summary>Anything but the cases below.</summary>
        Other,
        /// <summary>The server asked to try later (429).</summary>
        Later,
        /// <summary>The server refused the credentials (401 or 403).</summary>
        Refused
        }

    /// <summary>JSON requests to one base address.</summary>
    public class SOLNOTECHttp : IDisposable
        {
        /// <summary>Diagnostic tracing.</summary>
        public Action<string>               onConsole;

        /// <summary>A request failed with an exception.</summary>
        public Action<string, Exception>    onException;

        private readonly bool   _useCookies;                // keep cookies between requests
        private readonly bool   _followRedirects;           // follow redirect replies
        private HttpClient      _client;

        /// <summary>HTTP status of the last call; 0 when nothing answered.</summary>
        public int Status { get; private set; }

        /// <summary>Why the last call had no answer; empty when it had one.</summary>
        public string NoAnswerReason { get; private set; } = string.Empty;

        /// <summary>True when the last call had an answer.</summary>
        public bool Answered { get { return Status != 0; } }

        /// <summary>True when the last call answered 2xx.</summary>
        public bool Succeeded { get { return Status >= 200 && Status < 300; } }

        /// <summary>Try later (429), refused (401, 403) or other.</summary>
        public HttpOutcome Outcome
            {
            get
                {
                if( Status == 429 ) return HttpOutcome.Later;
                if( Status == 401 || Status == 403 ) return HttpOutcome.Refused;
                return HttpOutcome.Other;
                }
            }

        public SOLNOTECHttp(bool useCookies, bool followRedirects)
            {
            _useCookies      = useCookies;
            _followRedirects = followRedirects;
            }

        /// <summary>Builds the client for the base address; the text goes with every request as its user agent.</summary>
        public void Link(string baseUrl, int timeoutSeconds, string text)
            {
            onConsole?.Invoke( $"Link({baseUrl}, {timeoutSeconds})" );
            _client?.Dispose();
            var handler = new HttpClientHandler { UseCookies = _useCookies, AllowAutoRedirect = _followRedirects };
            _client = new HttpClient( handler ) { BaseAddress = new Uri( baseUrl ), Timeout = TimeSpan.FromSeconds( timeoutSeconds ) };
            _client.DefaultRequestHeaders.UserAgent.TryParseAdd( text );
            }

        /// <summary>Sets a header sent with every request; null removes it.</summary>
        public void AddDefaultHeader(string name, string value)
            {
            onConsole?.Invoke( $"AddDefaultHeader({name})" );
            _client.DefaultRequestHeaders.Remove( name );
            if( value != null ) _client.DefaultRequestHeaders.TryAddWithoutValidation( name, value );
            }

        /// <summary>Posts the content as JSON; the reply body parsed into T, or null.</summary>
        public T postJSON<T>(string path, object content, int tries) where T : class
            {
            onConsole?.Invoke( $"postJSON({path})" );
            string body = JsonConvert.SerializeObject( content );
            return send<T>( () => new HttpRequestMessage( HttpMethod.Post, path ) { Content = new StringContent( body, Encoding.UTF8, "application/json" ) }, tries );
            }

        /// <summary>Gets the path; the reply body parsed into T, or null.</summary>
        public T getJSON<T>(string path, int tries) where T : class
            {
            onConsole?.Invoke( $"getJSON({path})" );
            return send<T>( () => new HttpRequestMessage( HttpMethod.Get, path ), tries );
            }

        private T send<T>(Func<HttpRequestMessage> request, int tries) where T : class
            {
            string text = null;
            // Tries again only while nothing answers; at least one try is made.
            for( int attempt = 0; attempt == 0 || ( attempt < tries && !Answered ); attempt++ )
                {
                Status = 0;
                try
                    {
                    using( var message = request() )
                    using( var response = _client.Send( message ) )
                    using( var reader = new StreamReader( response.Content.ReadAsStream() ) )
                        {
                        text = reader.ReadToEnd();
                        Status = (int)response.StatusCode;
                        NoAnswerReason = string.Empty;
                        }
                    }
                catch( Exception ex )
                    {
                    NoAnswerReason = ex.Message;
                    onException?.Invoke( "send(...)", ex );
                    }
                }
            if( !Answered ) return null;
            try { return JsonConvert.DeserializeObject<T>( text ); }
            catch( JsonException ) { return null; }
            }

        public void Dispose()
            {
            onConsole?.Invoke( "Dispose()" );
            _client?.Dispose();
            _client = null;
            }
        }
    }
