/*
 * Receives daily buy/sell targets and a dividend as JSON over a RabbitMQ queue, and answers each
 * request with that day's closing price. The constructor starts a thread that connects, declares
 * the queue and consumes with manual acknowledgement. Each message becomes a day entry in Data,
 * keyed by RequestCounter. The handler then blocks in Reply until a nonzero ClosingPrice appears
 * for that entry. It publishes the price to the sender's reply queue, acknowledges the message and
 * advances the counter. Data and EndSim are public, so other code reads them and must supply the
 * closing price.
 */
using welvoro.engine.com.agents.helpers;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Text;
using System.Text.Json;

namespace welvoro.core.com.ExternalRPCMarket
{
    public class HarkRPCClient : IExternalMarketRPCClient
    {
        private IConnection? _connection;
        private IModel? _channel;
        private string? _replyQueueName;
        private EventingBasicConsumer? _consumer;
        private IBasicProperties props;
        /// <summary>
        /// Key for the current day entry; starts at 0 and rises only after a reply has been
        /// published.
        /// </summary>
        public int RequestCounter;
        public bool EndSim { get; set; } = false;
        public Dictionary<int, Dictionary<string, object>> Data { get; set; } = new();
        

        private Thread? _listener;
        private string _hostName;
        private string _queueName;
        
        public HarkRPCClient(string hostName, string queueName)
        {
            _hostName = hostName;
            _queueName = queueName;
            Console.WriteLine("Connecting to external SHARKFin market on {0} using queue {1}", _hostName, _queueName);
            _listener = new Thread(StartListening);
            _listener.Start();
        }
        
        
        public void StartListening()
        {
            var factory = new ConnectionFactory()
            {
                HostName = _hostName
            };
            _connection = factory.CreateConnection();
            _channel = _connection.CreateModel();


            _channel.QueueDeclare(queue: _queueName, durable: false, exclusive: false, autoDelete: false, arguments: null);
            // A prefetch count of 1 means the broker delivers one unacknowledged request at a
            // time, so days arrive strictly in order.
            _channel.BasicQos(0, 1, false);
            _consumer = new EventingBasicConsumer(_channel);
            // The handler is attached before BasicConsume, so every delivered message has a
            // handler to receive it.
            _consumer.Received += TargetsReceived;
            _channel.BasicConsume(queue: _queueName, autoAck: false, consumer: _consumer);
            Console.WriteLine("Connected and awaiting RPC requests");
        }

        private void TargetsReceived(object? model, BasicDeliverEventArgs ea)
        {
            byte[] body = ea.Body.ToArray();
            IBasicProperties props = ea.BasicProperties;
            var replyProps = _channel.CreateBasicProperties();
            // Copying the correlation id lets the requester match this reply to its request.
            replyProps.CorrelationId = props.CorrelationId;

            var dataRaw = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, dynamic>>(Encoding.UTF8.GetString(body));
              
            string response;
            try
            {
                var day = new Dictionary<string, object>()
                {
                    { "BuyTarget", Convert.ToInt32(dataRaw["bl"].ToString()) },
                    { "SellTarget", (-1 * Convert.ToInt32(dataRaw["sl"].ToString())) },
                    { "ClosingPrice", 0 },
                    { "NextDividend", Convert.ToDouble(dataRaw["dividend"].ToString()) }
                };
                // Add throws if the counter's key already exists; the catch logs and rethrows it.
                Data.Add(RequestCounter,day);
                if (Convert.ToBoolean(dataRaw["end_simulation"].ToString()))
                {
                    this.EndSim = true;
                    // On end_simulation the method leaves here, so no reply is published and the
                    // message is not acknowledged.
                    return; //return nothing
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
            response = Reply(Data);
            var responseBytes = Encoding.UTF8.GetBytes(response);
            _channel.BasicPublish(exchange: "", routingKey: props.ReplyTo, basicProperties: replyProps, body: responseBytes);
            _channel.BasicAck(deliveryTag: ea.DeliveryTag, multiple: false);
            RequestCounter++;
        }

        public string Reply(Dictionary<int, Dictionary<string, dynamic>> data)
        {
            int delay = 0;
            // Polls every two seconds on the consumer thread until other code replaces the 0
            // placeholder set when the day was stored.
            while (data[RequestCounter]["ClosingPrice"] == 0) //blocks thread waiting for the closing price
            {
                Thread.Sleep(2000);
                delay++;
            }

            // The reply body is a single bare JSON number.
            return JsonSerializer.Serialize((double)data[RequestCounter]["ClosingPrice"]);

        }

        public void Close()
        {
            // Requires StartListening to have finished, since the channel and connection are
            // created there.
            _channel.QueueDelete(_queueName);
            _connection.Close();
            Console.WriteLine("Connection to queue {0} on {1} closed", _queueName, _hostName);
        }

        public bool HasDataForDay(int dayNumber)
        {
            bool flag = false;
            if (Data.ContainsKey(dayNumber))
            {
                flag = true;
            }
            return flag;
        }



        
    }
}
