<?php
// Router for PHP's built-in web server, serving the local wiki (see ./start):
// real files under the MediaWiki tree as they are, /images/... from the wiki's
// upload folder, and every other path (an article path such as /Iron,
// /Iron/de or /Special:Search) through index.php.
$path = rawurldecode( parse_url( $_SERVER['REQUEST_URI'], PHP_URL_PATH ) ?? '/' );
$root = $_SERVER['DOCUMENT_ROOT'];

if ( str_starts_with( $path, '/images/' ) ) {
	$uploads = realpath( __DIR__ . '/state/wiki/images' );
	$file = realpath( $uploads . substr( $path, strlen( '/images' ) ) );
	if ( $uploads === false || $file === false || !is_file( $file )
		|| !str_starts_with( $file, $uploads . '/' )
	) {
		http_response_code( 404 );
		header( 'Content-Type: text/plain' );
		echo "Not found\n";
		return true;
	}
	header( 'Content-Type: ' . ( mime_content_type( $file ) ?: 'application/octet-stream' ) );
	header( 'Content-Length: ' . filesize( $file ) );
	readfile( $file );
	return true;
}

if ( $path !== '/' && !str_contains( $path, '..' ) && is_file( $root . $path ) ) {
	return false;
}

$_SERVER['SCRIPT_NAME'] = '/index.php';
$_SERVER['PHP_SELF'] = '/index.php';
$_SERVER['SCRIPT_FILENAME'] = $root . '/index.php';
unset( $_SERVER['PATH_INFO'], $_SERVER['ORIG_PATH_INFO'] );
chdir( $root );
require $root . '/index.php';
