/*
 * Stand-in for the JMX bridge jar that JmxServer starts, for running JmxServer here. It serves
 * JmxServer's text protocol on 127.0.0.1 at -serverPort, one command a connection:
 *   test_com                                   -> ACK
 *   config -name KEY -cred USER:PASS -host H -port N [-useSsl true -trustStore "F" -trustStorePassword W]
 *                                              -> ack
 *   query -provider KEY -bean OBJECT_NAME::ATTRIBUTE
 *                                              -> ACK:number, or ERR:message
 *   quit                                       -> ACK, then the bridge exits
 * Beans are read from the provider's JVM through the JDK's JMX remote API. Given -bean (Jvm mode)
 * it answers that one query, reading from the provider key's host:port, prints the answer and
 * exits.
 */
import java.io.InputStream;
import java.io.OutputStream;
import java.net.InetAddress;
import java.net.ServerSocket;
import java.net.Socket;
import java.nio.charset.StandardCharsets;
import java.util.ArrayList;
import java.util.HashMap;
import java.util.List;
import java.util.Map;
import java.util.regex.Matcher;
import java.util.regex.Pattern;
import javax.management.MBeanServerConnection;
import javax.management.ObjectName;
import javax.management.remote.JMXConnector;
import javax.management.remote.JMXConnectorFactory;
import javax.management.remote.JMXServiceURL;
import javax.rmi.ssl.SslRMIClientSocketFactory;

public class JmxBridge {
    private static final Map<String, Map<String, String>> providers = new HashMap<>();

    public static void main(String[] args) throws Exception {
        Map<String, String> options = options(args);
        if (options.containsKey("bean")) {
            String line = String.join(" ", args);
            System.out.print(answer(line.substring(line.indexOf(" -bean ") + " -bean ".length())));
            return;
        }

        try (ServerSocket server = new ServerSocket(Integer.parseInt(options.get("serverPort")), 16, InetAddress.getLoopbackAddress())) {
            while (true) {
                try (Socket client = server.accept()) {
                    InputStream in = client.getInputStream();
                    byte[] buffer = new byte[4096];
                    int length = in.read(buffer);
                    String command = length > 0 ? new String(buffer, 0, length, StandardCharsets.US_ASCII).trim() : "";
                    OutputStream out = client.getOutputStream();
                    out.write(answer(command).getBytes(StandardCharsets.US_ASCII));
                    out.flush();
                    if (command.equals("quit")) {
                        return;
                    }
                }
            }
        }
    }

    /** Splits a command line into -name value pairs; a value may be quoted. */
    private static Map<String, String> options(String[] words) {
        Map<String, String> result = new HashMap<>();
        for (int i = 0; i < words.length; i++) {
            if (words[i].startsWith("-") && i + 1 < words.length) {
                result.put(words[i].substring(1), words[++i].replace("\"", ""));
            }
        }
        return result;
    }

    private static String[] words(String command) {
        List<String> words = new ArrayList<>();
        Matcher matcher = Pattern.compile("\"[^\"]*\"|\\S+").matcher(command);
        while (matcher.find()) {
            words.add(matcher.group());
        }
        return words.toArray(new String[0]);
    }

    private static String answer(String command) {
        String[] words = words(command);
        String verb = words.length > 0 ? words[0] : "";
        Map<String, String> options = options(words);
        switch (verb) {
            case "test_com":
            case "quit":
                return "ACK";
            case "config":
                providers.put(options.get("name"), options);
                return "ack";
            case "query":
                try {
                    return "ACK:" + read(options.get("provider"), options.get("bean"));
                } catch (Exception e) {
                    return "ERR:" + (e.getMessage() != null ? e.getMessage() : e.toString());
                }
            default:
                return "ERR:unknown command " + verb;
        }
    }

    /** Reads OBJECT_NAME::ATTRIBUTE from the provider's JVM; an unconfigured provider key is host:port. */
    private static String read(String provider, String bean) throws Exception {
        int split = bean == null ? -1 : bean.lastIndexOf("::");
        if (split < 0) {
            throw new IllegalArgumentException("bean must be OBJECT_NAME::ATTRIBUTE: " + bean);
        }
        Map<String, String> config = providers.get(provider);
        String host = config != null ? config.get("host") : provider.substring(0, provider.lastIndexOf(':'));
        String port = config != null ? config.get("port") : provider.substring(provider.lastIndexOf(':') + 1);

        Map<String, Object> environment = new HashMap<>();
        if (config != null && config.containsKey("cred")) {
            String[] credentials = config.get("cred").split(":", 2);
            environment.put(JMXConnector.CREDENTIALS, credentials);
        }
        if (config != null && "true".equals(config.get("useSsl"))) {
            if (config.containsKey("trustStore")) {
                System.setProperty("javax.net.ssl.trustStore", config.get("trustStore"));
            }
            if (config.containsKey("trustStorePassword")) {
                System.setProperty("javax.net.ssl.trustStorePassword", config.get("trustStorePassword"));
            }
            environment.put("com.sun.jndi.rmi.factory.socket", new SslRMIClientSocketFactory());
        }

        JMXServiceURL url = new JMXServiceURL("service:jmx:rmi:///jndi/rmi://" + host + ":" + port + "/jmxrmi");
        try (JMXConnector connector = JMXConnectorFactory.connect(url, environment)) {
            MBeanServerConnection connection = connector.getMBeanServerConnection();
            Object value = connection.getAttribute(new ObjectName(bean.substring(0, split)), bean.substring(split + 2));
            if (!(value instanceof Number)) {
                throw new IllegalArgumentException(bean + " is not a number: " + value);
            }
            return value.toString();
        }
    }
}
