/*
 * Holds the two fixed Spanish texts meant for the user, a license agreement and an informational
 * readme, as compile-time string constants. The class keeps no state and has no methods, so
 * callers just read the constants and no call order applies. Both values are verbatim string
 * literals, so their line breaks, blank lines and indentation come straight from how this source
 * file is laid out.
 */
namespace DorreTro
{
    /// <summary>Textos visibles en el asistente.</summary>
    public static class Texts
    {
        /// <summary>
        /// License agreement text, in numbered sections separated by two blank lines. In this
        /// verbatim literal each doubled quote yields one quote character. Line breaks are taken
        /// from this file's own line endings, so saving the file with LF instead of CRLF changes
        /// the resulting text. Content lines start at column zero, and any indentation added to
        /// line them up with the code would become leading spaces in the text. Because this is a
        /// public const, its value is copied into referencing assemblies at compile time, so edits
        /// reach other projects only after they are rebuilt.
        /// </summary>
        public const string Contract =
@"CONTRATO DE LICENCIA DE USO Y RESPONSABILIDAD
JalneRio Suite - Versión 1.0.0 - Año 2026
Buenos Aires - Argentina

Este contrato rige el uso de los programas incluidos en JalneRio Suite: JalneRio WorkSpace Mail Relay y JalneRio Enviador de Correo (en adelante, «los programas»).

Lea atentamente este documento. Si hace clic en «Acepto los términos del contrato» y continúa con la instalación, o si usa los programas, está aceptando estas normas.


1. TITULARIDAD Y PROPIEDAD INTELECTUAL

Los programas, su código fuente, sus nombres, su logotipo, sus manuales y su documentación son Propiedad Intelectual de JalneRio. Están protegidos por las leyes de derecho de autor de la República Argentina y por los tratados internacionales indicados en el punto 8.

Sin autorización escrita de JalneRio queda prohibido: (a) eliminar o alterar los avisos de autoría, el logotipo o este contrato; (b) presentar los programas como obra propia; (c) venderlos, alquilarlos o sublicenciarlos; (d) redistribuirlos modificados; (e) realizar ingeniería inversa, salvo en la medida en que la ley aplicable lo permita expresamente.


2. LICENCIA DE USO

JalneRio desarrolló estos programas sin fines de lucro y otorga al Usuario una licencia de uso gratuita, no exclusiva, intransferible y revocable. La licencia no implica cesión de la propiedad intelectual.


3. NORMAS DE USO

El Usuario se compromete a:

a) Usar los programas únicamente para fines lícitos y solo con cuentas, dominios y servidores de correo propios o con autorización expresa de su titular.

b) Cumplir los términos de servicio, las políticas de uso aceptable y los límites de envío del proveedor de correo que utilice (por ejemplo Google Workspace, Microsoft 365 u otros).

c) No emplearlos para enviar correo masivo no solicitado (spam), phishing, suplantación de identidad, malware, acoso, fraude ni contenido ilegal.

d) Enviar correos únicamente a destinatarios respecto de los cuales tenga una base legal o el consentimiento que exija la normativa aplicable, y respetar las normas de comunicaciones comerciales y de protección de datos personales.

e) Proteger sus credenciales (contraseñas de aplicación, Client Secret y tokens de OAuth 2.0), limitar las direcciones IP permitidas y no exponer el puerto del servidor local a Internet sin controles. Un servidor mal protegido puede ser usado por terceros para enviar correo en su nombre.

f) Cumplir la normativa de protección de datos personales respecto de los correos que procese. JalneRio WorkSpace Mail Relay conserva copias de los mensajes (carpetas Cola, Enviados y Fallidos) y registros con remitente, destinatarios y asunto; el Usuario es responsable de protegerlos y eliminarlos según sus obligaciones legales (la configuración permite purgar los registros y definir los días de conservación).

g) Verificar el contenido de los adjuntos antes de enviarlos y no enviar información confidencial o sensible sin cifrar.

h) Mantener copias de seguridad y probar el funcionamiento en un entorno de prueba antes de usar los programas en producción.


4. RESPONSABILIDAD DEL USUARIO

El uso de los programas, su configuración, el contenido de los mensajes y adjuntos, y todas las consecuencias que de ello deriven son responsabilidad exclusiva del Usuario, sea que los utilice de forma correcta, incorrecta, negligente o con fines indebidos.


5. SIN GARANTÍAS

Los programas se entregan «tal cual» (""as is""), sin garantías de ningún tipo, expresas o implícitas, incluidas las de comerciabilidad, idoneidad para un fin determinado, disponibilidad, ausencia de errores o entrega efectiva de los correos. Pueden producirse errores, demoras, duplicaciones o pérdida de mensajes.


6. LIMITACIÓN DE RESPONSABILIDAD

JalneRio no es responsable por los daños y perjuicios, directos o indirectos, que pudieran provocar el uso de los programas, bien o mal intencionado, ni por su imposibilidad de uso. Esto incluye, entre otros: pérdida o retraso de correos, pérdida de datos, lucro cesante, interrupción de actividades, bloqueo o suspensión de cuentas por parte de los proveedores de correo, sanciones, reclamos de terceros y usos realizados por personas no autorizadas.

Esta limitación rige en la máxima medida permitida por la ley aplicable y no excluye la responsabilidad que, por normas imperativas, no pueda excluirse.


7. INDEMNIDAD

El Usuario mantendrá indemne a JalneRio frente a cualquier reclamo, sanción o gasto de terceros o de autoridades que se origine en el uso que haga de los programas.


8. MARCO LEGAL DE REFERENCIA (no exhaustivo)

Normas y tratados internacionales sobre software y propiedad intelectual:
- Convenio de Berna para la Protección de las Obras Literarias y Artísticas (Acta de París, 1971): protección automática de las obras, incluidos los programas de computación, sin necesidad de registro.
- Acuerdo sobre los Aspectos de los Derechos de Propiedad Intelectual relacionados con el Comercio - ADPIC / TRIPS (OMC, 1994): los programas de ordenador se protegen como obras literarias.
- Tratado de la OMPI sobre Derecho de Autor - WCT (1996): reconoce la protección de los programas de ordenador como obras literarias.

Normas internacionales sobre uso indebido de sistemas y comunicaciones:
- Convenio sobre la Ciberdelincuencia (Budapest, 2001): acceso ilícito, interceptación, interferencia de datos y sistemas, y abuso de dispositivos.
- Normas de protección de datos y de comunicaciones comerciales del país del destinatario, por ejemplo: Reglamento (UE) 2016/679 (RGPD/GDPR), Directiva 2002/58/CE (ePrivacy) y CAN-SPAM Act (EE.UU.).

Legislación de la República Argentina:
- Ley 11.723 - Régimen Legal de la Propiedad Intelectual, modificada por la Ley 25.036, que incluye expresamente los programas de computación (fuente y objeto) y sus contratos de licencia de uso.
- Ley 26.388 - Delitos Informáticos (modificatoria del Código Penal).
- Ley 27.411 - Aprobación de la adhesión de Argentina al Convenio sobre Ciberdelincuencia de Budapest.
- Ley 25.326 - Protección de los Datos Personales.
- Código Civil y Comercial de la Nación (contratos y responsabilidad civil).

Las normas pueden modificarse con el tiempo; el Usuario debe verificar la legislación vigente en su país.


9. LEY APLICABLE

Este contrato se rige por las leyes de la República Argentina, sin perjuicio de las normas imperativas de otros países que resulten aplicables al Usuario. Toda controversia se someterá a los tribunales competentes de Buenos Aires, Argentina.


10. ACEPTACIÓN

El uso de los programas implica el conocimiento y la aceptación de este contrato. Si no está de acuerdo, no instale ni utilice el software.

Este texto es informativo y no constituye asesoramiento legal.

© 2026 JalneRio - Todos los derechos reservados.
";

        /// <summary>
        /// Readme text covering what gets installed, requirements, first steps, the service option,
        /// data location and uninstalling, with sections separated by single blank lines. The
        /// verbatim-literal rules of the license text apply here too. The doubled quotes around
        /// labels produce single quote characters. The backslashes in the folder path are literal,
        /// so they need no escaping here, but moving this text into a regular string literal would
        /// require doubling each of them. The closing quote sits on its own line, so the text ends
        /// with a line break.
        /// </summary>
        public const string Info =
@"INFORMACIÓN IMPORTANTE - LÉAME

QUÉ SE VA A INSTALAR
- JalneRio WorkSpace Mail Relay: servidor SMTP local que recibe los correos de sus equipos, impresoras o sistemas, los guarda en una cola y los reenvía a Google Workspace con reintentos automáticos. Muestra claramente los correos enviados, en cola y fallidos y genera archivos de registro (LOG) en texto.
- JalneRio Enviador de Correo: programa para redactar y enviar correos por SMTP (con CC, CCO y adjuntos) e informar si el envío fue correcto o falló.
- Manuales de usuario en PDF de cada programa.

REQUISITOS
- Windows 10, Windows 11 o Windows Server 2008 SP2 o superior.
- .NET Framework 4.0 o superior (Windows 10 y 11 ya lo incluyen). Este instalador ya lo necesita para ejecutarse.
- Permisos de administrador.
- Gmail y Google Workspace exigen TLS 1.2. En Windows Server 2008 / 2008 R2 hace falta .NET Framework 4.5.2 o superior y habilitar TLS 1.2 (el manual explica cómo).

PRIMEROS PASOS DESPUÉS DE INSTALAR
1. Abra JalneRio WorkSpace Mail Relay desde el menú Inicio.
2. Pulse la tuerca ""Configuración"" y complete la pestaña ""Google Workspace (salida)"": servidor smtp.gmail.com, puerto 587, STARTTLS y un método de autenticación (contraseña de aplicación u OAuth 2.0).
3. Pulse ""Probar conexión con Google"" y luego ""Guardar"".
4. Configure sus equipos o sistemas para enviar correo al puerto local de este servidor (por defecto 2525).

SI ELIGE INSTALAR COMO SERVICIO DE WINDOWS
- El Relay se inicia solo con Windows, sin necesidad de iniciar sesión.
- La ventana de JalneRio WorkSpace Mail Relay pasa a ser el panel de control del servicio: permite iniciarlo, detenerlo y ver los contadores.
- Configure primero las credenciales con la ventana y guarde; luego reinicie el servicio para aplicarlas.

DÓNDE SE GUARDAN LOS DATOS
- Programas: carpeta de instalación elegida.
- Configuración, cola de correos y registros (LOG): C:\ProgramData\WorkspaceRelay (accesible solo para Administradores). Se conservan al actualizar la suite.

DESINSTALAR
- Desde ""Aplicaciones y características"" (o ""Programas y características"") de Windows, o desde el menú Inicio > JalneRio > Desinstalar JalneRio Suite. El asistente le preguntará si desea eliminar también la configuración y los registros.
";
    }
}
