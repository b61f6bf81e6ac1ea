/*
 * Opens one RabbitMQ connection from ConfigManager settings and creates five channels on it. On
 * each channel it declares the shared direct exchange, declares a queue and binds it with that
 * channel's routing key. Other classes send UTF-8 text through Publish, passing a routing key and
 * one of the public channels, as LogPuller does with publishChannelLogPuller. consumerSyncAWS is
 * created over publishChannelSyncProxy. CloseRabbitConnection closes the connection and with it
 * all its channels.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using System;
using System.Text;

namespace SyncAWS.Core
{
    class RabbitManager
    {
        ConfigManager cm;

        public IModel readChannelSyncAWS;
        public IModel publishChannelTama;
        public IModel publishChannelIntegration;
        public IModel publishChannelSyncProxy;
        public IModel publishChannelLogPuller;
        IConnection connection;

        public EventingBasicConsumer consumerSyncAWS;

        public RabbitManager(ConfigManager cm)
        {
            this.cm = cm;
            cm.logger.Log("INFO", "Open Rabbit Connection");

            // RabbitConfigConnection returns null only when the broker is unreachable, so this
            // loop retries without delay until a connection opens. Any other connection error
            // throws out of the constructor.
            while (connection == null)
                connection = RabbitConfigConnection();

            readChannelSyncAWS = connection.CreateModel();
            publishChannelSyncProxy = connection.CreateModel();
            publishChannelIntegration = connection.CreateModel();
            publishChannelTama = connection.CreateModel();
            publishChannelLogPuller = connection.CreateModel();

            // Every channel declares the same exchange with identical arguments. This is accepted
            // by the broker, and whichever channel runs first creates it.
            RabbitConfigChannel(readChannelSyncAWS, this.cm.MQ_EXCHANGE_NAME,
                this.cm.MQ_SYNCAWS_QUEUE_NAME, this.cm.MQ_SYNCAWS_ROUTING_KEY);

            RabbitConfigChannel(publishChannelIntegration, this.cm.MQ_EXCHANGE_NAME,
                this.cm.MQ_INTEGRATION_QUEUE_NAME, this.cm.MQ_INTEGRATION_ROUTING_KEY);

            RabbitConfigChannel(publishChannelSyncProxy, this.cm.MQ_EXCHANGE_NAME,
                this.cm.MQ_SYNCPROXY_QUEUE_NAME, this.cm.MQ_SYNCPROXY_ROUTING_KEY);

            RabbitConfigChannel(publishChannelLogPuller, this.cm.MQ_EXCHANGE_NAME,
                this.cm.MQ_LOGPULLER_QUEUE_NAME, this.cm.MQ_LOGPULLER_ROUTING_KEY);

            RabbitConfigChannel(publishChannelTama, this.cm.MQ_EXCHANGE_NAME,
                this.cm.MQ_TRACEABILITY_QUEUE_NAME, this.cm.MQ_TRACEABILITY_ROUTING_KEY);

            // No BasicConsume is issued here, so the consumer receives no deliveries until a
            // consume call registers it on this channel.
            consumerSyncAWS = new EventingBasicConsumer(publishChannelSyncProxy);
        }

        public IConnection RabbitConfigConnection()
        {
            cm.logger.Log("DEBUG", "RabbitConfigConnection start");

            try
            {
                var factory = new ConnectionFactory();

                // LOCAL sets the factory fields one by one. REMOTE builds an amqps URI, which uses
                // TLS. Any other MQ_AUTH_TYPE leaves the factory at its defaults.
                if (cm.MQ_AUTH_TYPE == "LOCAL")
                {
                    factory.UserName = this.cm.MQ_USERNAME;
                    factory.Password = this.cm.MQ_PASSWORD;
                    factory.VirtualHost = this.cm.MQ_VIRTUALHOST;
                    factory.HostName = this.cm.MQ_HOSTNAME;
                    // A non-numeric MQ_PORT throws FormatException, which the general catch below
                    // logs and turns into a new exception.
                    factory.Port = int.Parse(this.cm.MQ_PORT);
                }
                else if (cm.MQ_AUTH_TYPE == "REMOTE")
                {
                    factory.Uri = new Uri("amqps://" + this.cm.MQ_USERNAME + ":" + this.cm.MQ_PASSWORD + "@" + this.cm.MQ_HOSTNAME + ":" + this.cm.MQ_PORT + "/");
                }

                IConnection connection = factory.CreateConnection();
                cm.logger.Log("DEBUG", "RabbitMQ CONNECTION initialized");
                return connection;
            }
            catch (BrokerUnreachableException e)
            {
                cm.logger.Log("ERROR", "RabbitMQ connection BrokerUnreachableException: " + e.Message);
                return null;
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "RabbitMQ connection config : " + ex?.ToString());
                // The thrown exception carries no message or inner exception, so the details
                // survive only in the log.
                throw new Exception();
            }
        }

        private void RabbitConfigChannel(IModel channel, string exchangeName, string queueName, string routingKey)
        {
            cm.logger.Log("DEBUG", "RabbitConfigChannel start -> exchange: " + exchangeName + ", queue: " + queueName + ", routingKey: " + routingKey);

            try
            {
                // The exchange is non-durable and not auto-deleted. The queue is non-durable,
                // non-exclusive and not auto-deleted, so neither survives a broker restart.
                channel.ExchangeDeclare(exchangeName, ExchangeType.Direct, false, false, null);
                channel.QueueDeclare(queueName, false, false, false, null);
                channel.QueueBind(queueName, exchangeName, routingKey, null);
                cm.logger.Log("DEBUG", "RabbitMQ CHANNEL initialized");
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "RabbitMQ channel config : " + ex?.ToString());
                throw new Exception();
            }
        }

        public void Publish(string message, string routingKey, IModel channel)
        {
            var body = Encoding.UTF8.GetBytes(message);
            // No message properties are set. The direct exchange delivers to each queue bound with
            // exactly this routing key, and the message is dropped if no queue matches.
            channel.BasicPublish(cm.MQ_EXCHANGE_NAME, routingKey, null, body);
        }

        public void CloseRabbitConnection()
        {
            try
            {
                // Errors while closing are logged and swallowed, so shutdown continues.
                this.connection.Close();
                this.cm.logger.Log("DEBUG", "RabbitMQ connection Close");
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "RabbitMQ close reader: " + ex?.ToString());
            }
        }

    }
}
